using System;

namespace DrariRex.Services
{
    /// <summary>
    /// Serwis obsługujący pobieranie przez yt-dlp oraz dobór jakości wideo i audio.
    /// </summary>
    internal static partial class RALVORIA_YTDLP_Service
    {
        /// <summary>
        /// Ścieżka do pliku yt-dlp.exe.
        /// </summary>
        private static readonly string _youTubeDL_Path = "yt-dlp.exe";

        /// <summary>
        /// Licznik identyfikatorów kolejnych wykonań.
        /// </summary>
        private static int _lastExecutionId = 0;

        /// <summary>
        /// Zwraca wysokość wideo na podstawie wybranej jakości.
        /// </summary>
        /// <param name="quality">Wybrana jakość wideo.</param>
        /// <returns>Wysokość wideo w pikselach.</returns>
        public static int Get_VideoHeight(Models.EDownloadVideoQuality quality)
        {
            // Unknown enum values fall back to 1080 rather than throwing, while both height range
            // methods throw for the same input.
            return quality switch
            {
                Models.EDownloadVideoQuality.P144 => 144,
                Models.EDownloadVideoQuality.P240 => 240,
                Models.EDownloadVideoQuality.P360 => 360,
                Models.EDownloadVideoQuality.P480_SD => 480,
                Models.EDownloadVideoQuality.P720_HD => 720,
                Models.EDownloadVideoQuality.P1080_FHD => 1080,
                Models.EDownloadVideoQuality.P1440_2K => 1440,
                Models.EDownloadVideoQuality.P2160_4K => 2160,
                Models.EDownloadVideoQuality.P4320_8K => 4320,

                _ => 1080,
            };
        }
        /// <summary>
        /// Zwraca bitrate audio na podstawie wybranej jakości.
        /// </summary>
        public static int Get_AudioBitrate(Models.EDownloadAudioQuality quality)
        {
            // Values are in kbps. The lossless entries are used as numbers for range matching
            // alongside the lossy ones, so they must stay inside their own ranges. Unknown values
            // fall back to 192.
            return quality switch
            {
                Models.EDownloadAudioQuality.Kbps32 => 32,
                Models.EDownloadAudioQuality.Kbps64 => 64,
                Models.EDownloadAudioQuality.Kbps96 => 96,
                Models.EDownloadAudioQuality.Kbps128 => 128,
                Models.EDownloadAudioQuality.Kbps160 => 160,
                Models.EDownloadAudioQuality.Kbps192 => 192,
                Models.EDownloadAudioQuality.Kbps256 => 256,
                Models.EDownloadAudioQuality.Kbps320 => 320,

                Models.EDownloadAudioQuality.Lossless_FLAC => 1000,
                Models.EDownloadAudioQuality.Lossless_WAV => 1411,

                _ => 192,
            };
        }
        /// <summary>
        /// Zwraca dolną granicę zakresu bitrate audio na podstawie wybranej jakości.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static int Get_AudioBitrate_RangeLower(Models.EDownloadAudioQuality quality)
        {
            // Lossless_WAV has equal lower and upper bounds of 1411, so only that exact bitrate
            // matches. Kbps32 starts at its own target, so nothing below 32 is accepted. Unknown
            // values throw, while Get_AudioBitrate returns 192.
            return quality switch
            {
                Models.EDownloadAudioQuality.Kbps32 => 32,
                Models.EDownloadAudioQuality.Kbps64 => 48,
                Models.EDownloadAudioQuality.Kbps96 => 80,
                Models.EDownloadAudioQuality.Kbps128 => 112,
                Models.EDownloadAudioQuality.Kbps160 => 144,
                Models.EDownloadAudioQuality.Kbps192 => 160,
                Models.EDownloadAudioQuality.Kbps256 => 224,
                Models.EDownloadAudioQuality.Kbps320 => 256,

                Models.EDownloadAudioQuality.Lossless_FLAC => 400,
                Models.EDownloadAudioQuality.Lossless_WAV => 1411,

                _ => throw new ArgumentOutOfRangeException(nameof(quality), "Nieznana jakość audio")
            };
        }
        /// <summary>
        /// Zwraca górną granicę zakresu bitrate audio na podstawie wybranej jakości.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static int Get_AudioBitrate_RangeUpper(Models.EDownloadAudioQuality quality)
        {
            // Some lossy bands share edges with their neighbours: Kbps160 reaches 192, where
            // Kbps192 starts at 160, and Kbps256 reaches 320, where Kbps320 starts at 256. A
            // bitrate in the shared part, such as 176, matches both qualities. Each target from
            // Get_AudioBitrate lies within its own band, e.g. 1000 within 400..1000 for
            // Lossless_FLAC.
            return quality switch
            {
                Models.EDownloadAudioQuality.Kbps32 => 48,
                Models.EDownloadAudioQuality.Kbps64 => 80,
                Models.EDownloadAudioQuality.Kbps96 => 112,
                Models.EDownloadAudioQuality.Kbps128 => 144,
                Models.EDownloadAudioQuality.Kbps160 => 192,
                Models.EDownloadAudioQuality.Kbps192 => 224,
                Models.EDownloadAudioQuality.Kbps256 => 320,
                Models.EDownloadAudioQuality.Kbps320 => 320, // YouTube max is 320 kbps

                Models.EDownloadAudioQuality.Lossless_FLAC => 1000,
                Models.EDownloadAudioQuality.Lossless_WAV => 1411,

                _ => throw new ArgumentOutOfRangeException(nameof(quality), "Nieznana jakość audio")
            };
        }
        /// <summary>
        /// Zwraca dolną granicę wysokości wideo na podstawie wybranej jakości.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static int Get_VideoHeight_RangeLower(Models.EDownloadVideoQuality quality)
        {
            // Bands are contiguous: each upper bound equals the next quality's lower bound (192,
            // 300, 420, 600, 900, 1260, 1800, 3600), so a height on a shared edge such as 300
            // falls in two bands. Each target height from Get_VideoHeight lies inside its own
            // band, e.g. 1080 within 900..1260. Changing one edge means changing the matching edge
            // in Get_VideoHeight_RangeUpper.
            return quality switch
            {
                // 144p + 48p  = 192 (Default)
                Models.EDownloadVideoQuality.P144 => 144,

                // 240p +  60p = 300 (Default)
                Models.EDownloadVideoQuality.P240 => 192,

                // 360p +  60p = 420 (Default)
                Models.EDownloadVideoQuality.P360 => 300,

                // 420p + 180p = 600 (Default)
                Models.EDownloadVideoQuality.P480_SD => 420,

                // 600p + 300p = 900
                Models.EDownloadVideoQuality.P720_HD => 600,

                // 900p + 360p = 1260
                Models.EDownloadVideoQuality.P1080_FHD => 900,

                // 1260p + 540p = 1800
                Models.EDownloadVideoQuality.P1440_2K => 1260,

                // 1800p + 1800p = 3600
                Models.EDownloadVideoQuality.P2160_4K => 1800,

                // 3600p + 720p = 4320
                Models.EDownloadVideoQuality.P4320_8K => 3600,

                _ => throw new ArgumentOutOfRangeException(nameof(quality), "Nieznana jakość wideo")
            };
        }
        /// <summary>
        /// Zwraca górną granicę wysokości wideo na podstawie wybranej jakości.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static int Get_VideoHeight_RangeUpper(Models.EDownloadVideoQuality quality)
        {
            // Must stay in step with Get_VideoHeight_RangeLower. The upper bound is never below
            // the lower bound, and the top band ends exactly at 4320, so nothing taller is
            // accepted. Unlike Get_VideoHeight, an unknown value throws here instead of falling
            // back to 1080.
            return quality switch
            {
                // 144p + 48p  = 192 (Default)
                Models.EDownloadVideoQuality.P144 => 192,

                // 240p +  60p = 300 (Default)
                Models.EDownloadVideoQuality.P240 => 300,

                // 360p +  60p = 420 (Default)
                Models.EDownloadVideoQuality.P360 => 420,

                // 420p + 180p = 600 (Default)
                Models.EDownloadVideoQuality.P480_SD => 600,

                // 600p + 300p = 900
                Models.EDownloadVideoQuality.P720_HD => 900,

                // 900p + 360p = 1260
                Models.EDownloadVideoQuality.P1080_FHD => 1260,

                // 1260p + 540p = 1800
                Models.EDownloadVideoQuality.P1440_2K => 1800,

                // 1800p + 1800p = 3600
                Models.EDownloadVideoQuality.P2160_4K => 3600,

                // 3600p + 720p = 4320
                Models.EDownloadVideoQuality.P4320_8K => 4320,

                _ => throw new ArgumentOutOfRangeException(nameof(quality), "Nieznana jakość wideo")
            };
        }
    }
}
