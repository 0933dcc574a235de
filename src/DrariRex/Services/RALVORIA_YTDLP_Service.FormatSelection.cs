/*
 * Chooses yt-dlp format ids for a download from the JSON format list that yt-dlp prints for a
 * video, and builds the matching `--format` selector string. Find_SelectedFormat_string parses the
 * "formats" array and fills in missing video or audio bitrates. It ranks the streams by closeness
 * to the height and bitrate derived from DownloadSettings, then returns "video+audio", or a single
 * id, depending on DownloadType. Find_SelectedFormat_ids wraps it and splits that result.
 * Get_YtDlpFormatOption builds a slash-separated chain of filters from the same settings, and
 * Get_YtDlp_ParamCookie builds an optional cookie argument.
 */
using DrariRex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
using System.Data;
using Microsoft.WindowsAPICodePack.Dialogs;
using Google.Apis.YouTube.v3.Data;

namespace DrariRex.Services;


/// <summary>
/// RALVORIA_YTDLP_Service jest odpowiedzialny za pozyskiwanie informacji o pobieraniu wideo za pomocą yt-dlp.
/// Klasa ta pozwala na sprawdzenie dostępnych formatów wideo i audio dla danego wideo na YouTube.
/// </summary>
internal static partial class RALVORIA_YTDLP_Service
{
    #region YT-DLP Settings Section

    public static string? Find_SelectedFormat_string(string JSON_list_formats, DownloadSettings settings)
    {
        // The input must be a JSON object. Parsing text that is not an object throws before any
        // selection happens.
        JObject json = JObject.Parse(JSON_list_formats);
        // The cast with `as` also yields null when "formats" exists but is not an array, so that
        // case throws too.
        JArray? formats = json["formats"] as JArray;
        if (formats == null)
        {
            throw new Exception("Nie znaleziono sekcji 'formats' w JSON");
        }

        // The enum name is lower-cased so it can be compared with each stream's "ext" field.
        string vidFormat = settings.DownloadFileFormat_Video.ToString().ToLower();
        string audFormat = settings.DownloadFileFormat_Audio.ToString().ToLower();
        // When mp3 is requested, the extension checks below also accept m4a streams.
        string audFormat_Alternative = audFormat;
        if (audFormat == "mp3")
        {
            audFormat_Alternative = "m4a";
        }

        int vidH = Get_VideoHeight(settings.DownloadVideoQuality);
        int vidHRL = Get_VideoHeight_RangeLower(settings.DownloadVideoQuality);
        int vidHRU = Get_VideoHeight_RangeUpper(settings.DownloadVideoQuality);
        int audQ = Get_AudioBitrate(settings.DownloadAudioQuality);
        int audQRL = Get_AudioBitrate_RangeLower(settings.DownloadAudioQuality);
        int audQRU = Get_AudioBitrate_RangeUpper(settings.DownloadAudioQuality);

        // Correct VBR and ABR if VBR or ABR are missing or 0 but TBR is not - try to calculate VBR and ABR from TBR
        foreach (JToken format in formats)
        {
            // Values are read once per stream, so both repairs use the original figures. A vbr
            // filled in here is not used to derive abr in the same pass. Example: tbr 1500, abr
            // 128 and no vbr on a video stream gives vbr 1372. Results of zero or less are
            // dropped, and the new value is written back into the parsed JSON for the projections
            // below.
            double? tbr = format["tbr"]?.ToObject<double?>();
            double? abr = format["abr"]?.ToObject<double?>();
            double? vbr = format["vbr"]?.ToObject<double?>();

            // A missing "vcodec" gives null, which differs from "none", so such a stream counts as
            // carrying video.
            if (format["vcodec"]?.ToString() != "none")
            {
                if ((vbr == null || vbr == 0) && tbr != null && abr != null)
                {
                    double newVBR = (double)tbr - (double)abr;
                    if (newVBR > 0)
                    {
                        format["vbr"] = newVBR;
                    }
                }
            }

            if (format["acodec"]?.ToString() != "none")
            {
                if ((abr == null || abr == 0) && tbr != null && vbr != null)
                {
                    double newABR = (double)tbr - (double)vbr;
                    if (newABR > 0)
                    {
                        format["abr"] = newABR;
                    }
                }
            }
        }

        // Includes muxed streams, since only `vcodec == "none"` is excluded. A missing height
        // becomes 0. Sorting puts the height closest to vidH first and the higher VBR first on
        // ties. With vidH 1080, streams at 1080, 720 and 1440 sort as 1080 first, then 720 and
        // 1440 ordered by VBR, because both are 360 away.
        var videoFormats = formats
            .Where(f => f["vcodec"]?.ToString() != "none")
            .Select(f => new
            {
                FormatID = f["format_id"].ToString(),
                Ext = f["ext"].ToString(),
                Height = f["height"]?.ToObject<int?>() ?? 0,
                TBR = f["tbr"]?.ToObject<double?>() ?? 0,
                VBR = f["vbr"]?.ToObject<double?>() ?? ((f["tbr"]?.ToObject<double?>() - (f["abr"]?.ToObject<double?>() ?? 0)) ?? 0)
            })
            .OrderBy(f => Math.Abs(f.Height - vidH))
            .ThenByDescending(f => f.VBR)
            .ToList();

        // Audio candidates are any stream whose acodec is not "none", muxed ones included. They
        // are sorted by distance of ABR from audQ, then by higher TBR.
        var audioFormats = formats
            .Where(f => f["acodec"]?.ToString() != "none")
            .Select(f => new
            {
                FormatID = f["format_id"].ToString(),
                Ext = f["ext"].ToString(),
                TBR = f["tbr"]?.ToObject<double?>() ?? 0,
                ABR = f["abr"]?.ToObject<double?>() ?? 0,
            })
            .OrderBy(f => Math.Abs(f.ABR - audQ))
            .ThenByDescending(f => f.TBR)
            .ToList();

        // Held as object because the anonymous element types cannot be named here. FormatID is
        // read back later through dynamic.
        object selectedVideo = null;
        object selectedAudio = null;

        if (settings.DownloadType == EDownloadType.VideoAndAudio || settings.DownloadType == EDownloadType.Video)
        {
            // Three tiers that keep the requested extension: exact height, then the vidHRL..vidHRU
            // range, then any height. Because the list is pre-sorted, each FirstOrDefault picks
            // the closest height with the highest VBR.
            var videoFormat = videoFormats.FirstOrDefault(v => v.Ext == vidFormat && v.Height == vidH);
            if (videoFormat == null)
            {
                videoFormat = videoFormats.FirstOrDefault(v => v.Ext == vidFormat && (v.Height >= vidHRL) && (v.Height <= vidHRU));
            }
            if (videoFormat == null)
            {
                videoFormat = videoFormats.FirstOrDefault(v => v.Ext == vidFormat);
            }

            // The same tiers, ignoring the extension. The last tier takes the overall best-ranked
            // stream.
            var qualityVideoFormat = videoFormats.FirstOrDefault(v => v.Height == vidH);
            if (qualityVideoFormat == null)
            {
                qualityVideoFormat = videoFormats.FirstOrDefault(v => (v.Height >= vidHRL) && (v.Height <= vidHRU));
            }
            if (qualityVideoFormat == null)
            {
                qualityVideoFormat = videoFormats.FirstOrDefault();
            }

            if (videoFormat != null && qualityVideoFormat != null)
            {
                // The extension match wins unless the extension-free candidate is taller. Example:
                // mp4 at 1080 is requested, mp4 exists only at 720 and webm exists at 1080, so the
                // webm stream is chosen. At equal heights the mp4 stream is kept.
                if (videoFormat.Height >= qualityVideoFormat.Height)
                {
                    selectedVideo = videoFormat;
                }
                else
                {
                    selectedVideo = qualityVideoFormat;
                }
            }
            else if (videoFormat != null)
            {
                selectedVideo = videoFormat;
            }
            else if (qualityVideoFormat != null) 
            {
                selectedVideo = qualityVideoFormat;
            }

        }

        if (settings.DownloadType == EDownloadType.VideoAndAudio || settings.DownloadType == EDownloadType.Audio)
        {
            // Mirrors the video tiers, using ABR against audQ and the audQRL..audQRU range, and
            // accepting either the requested or the alternative extension.
            var audioFormat = audioFormats.FirstOrDefault(a => (a.Ext == audFormat || a.Ext == audFormat_Alternative) && a.ABR == audQ);
            if (audioFormat == null)
            {
                audioFormat = audioFormats.FirstOrDefault(a => (a.Ext == audFormat || a.Ext == audFormat_Alternative) && a.ABR >= audQRL && a.ABR <= audQRU);
            }
            if (audioFormat == null)
            {
                audioFormat = audioFormats.FirstOrDefault(a => a.Ext == audFormat || a.Ext == audFormat_Alternative);
            }

            var qualityAudioFormat = audioFormats.FirstOrDefault(a => a.ABR == audQ);
            if (qualityAudioFormat == null)
            {
                qualityAudioFormat = audioFormats.FirstOrDefault(a => a.ABR >= audQRL && a.ABR <= audQRU);
            }
            if (qualityAudioFormat == null)
            {
                qualityAudioFormat = audioFormats.FirstOrDefault();
            }

            if (audioFormat != null && qualityAudioFormat != null)
            {
                // The extension match is kept if its ABR is at least the other candidate's, or if
                // it lies inside the bitrate range. Example: m4a at 128 kbps stays chosen over
                // opus at 160 as long as 128 lies between audQRL and audQRU.
                if (audioFormat.ABR >= qualityAudioFormat.ABR)
                {
                    selectedAudio = audioFormat;
                }
                else if ((audioFormat.ABR >= audQRL) && (audioFormat.ABR <= audQRU))
                {
                    selectedAudio = audioFormat;
                }
                else
                {
                    selectedAudio = qualityAudioFormat;
                }
            }
            else if (audioFormat != null)
            {
                selectedAudio = audioFormat;
            }
            else if (qualityAudioFormat != null)
            {
                selectedAudio = qualityAudioFormat;
            }
        }

        // Both parts are required for VideoAndAudio, and a missing part gives null rather than a
        // partial selector.
        if (settings.DownloadType == EDownloadType.VideoAndAudio)
        {
            if (selectedVideo != null && selectedAudio != null)
            {
                return $"{((dynamic)selectedVideo).FormatID}+{((dynamic)selectedAudio).FormatID}";
            }
            else
            {
                return null;
            }
        }
        else if (settings.DownloadType == EDownloadType.Video)
        {
            if (selectedVideo != null)
            {
                return $"{((dynamic)selectedVideo).FormatID}";
            }
            else
            {
                return null;
            }
        }
        else if (settings.DownloadType == EDownloadType.Audio)
        {
            if (selectedAudio != null)
            {
                return $"{((dynamic)selectedAudio).FormatID}";
            }
            else
            {
                return null;
            }
        }
        // Reached only when DownloadType is none of the three handled values.
        return null;
    }

    /// <summary>
    /// Zwraca numery id formatu video i audio wybrane zgodnie z ustawieniami programu, wyodrębnione ze stringa z identyfikatorami oddzielonymi znakiem '+'.
    /// Stringi te używane są w poleceniach yt-dlp w parametrze --format do wskazania kombinacji video+audio podczas pobierania
    /// </summary>
    public static (string? videoFormat, string? audioFormat) Find_SelectedFormat_ids(string JSON_list_formats, DownloadSettings settings)
    {
        // The string may be null when nothing matched, and it is passed to Extract_Format_ids as
        // it is.
        string? text = Find_SelectedFormat_string(JSON_list_formats, settings);
        return Extract_Format_ids(text);
    }

    #endregion

    /// <summary>
    /// Returns the browser name together with the argument text, or two nulls when the cookie
    /// settings yield no browser, so the caller can skip cookies entirely.
    /// </summary>
    private static (string? browser, string? param) Get_YtDlp_ParamCookie()
    {
        string? selectedCookieBrowser = RALVORIA_SettingsManager.Current.YTDLPCookies.GetNextBrowser();
        if (string.IsNullOrEmpty(selectedCookieBrowser))
        {
            return (null, null);
        }
        // The leading space lets the fragment be appended directly to an existing command line.
        // `--ignore-errors` is sent together with the cookie option.
        return (selectedCookieBrowser, " --ignore-errors --cookies-from-browser " + selectedCookieBrowser);
    }

    /// <summary>
    /// yt-dlp tries the '/'-separated alternatives from left to right. `bv` and `ba` are its best
    /// video-only and best audio-only selectors, each narrowed by the bracketed filters.
    /// </summary>
    public static string? Get_YtDlpFormatOption(DownloadSettings settings)
    {
        var vidFormat = settings.DownloadFileFormat_Video.ToString().ToLower();
        // The audio ext filter takes the audio setting in VideoAndAudio mode too, since audio-only
        // streams never carry a video container such as mp4.
        var audFormat = settings.DownloadFileFormat_Audio.ToString().ToLower();

        var vidH = Get_VideoHeight(settings.DownloadVideoQuality);
        var vidHRL = Get_VideoHeight_RangeLower(settings.DownloadVideoQuality);
        var vidHRU = Get_VideoHeight_RangeUpper(settings.DownloadVideoQuality);
        var audQ = Get_AudioBitrate(settings.DownloadAudioQuality);
        var audQRL = Get_AudioBitrate_RangeLower(settings.DownloadAudioQuality);
        var audQRU = Get_AudioBitrate_RangeUpper(settings.DownloadAudioQuality);

        // Define format selection patterns
        var exactHeight       = $"[height={vidH}]";
        // Only the top of the range is bounded, so the final fallback accepts any stream at or
        // below vidHRU.
        var upperBoundHeight  = $"[height<={vidHRU}]";
        var rangeHeight       = $"[height>={vidHRL}][height<={vidHRU}]";
        var exactABR          = $"[abr={audQ}]";
        // Likewise accepts any audio bitrate up to audQRU.
        var upperBoundABR     = $"[abr<={audQRU}]";
        var rangeABR          = $"[abr>={audQRL}][abr<={audQRU}]";


        // Example: with mp4, m4a, height 1080 and bitrate 128, the first alternative reads
        // `bv[ext=mp4][height=1080]+ba[abr=128][ext=m4a]`.
        if (settings.DownloadType == EDownloadType.VideoAndAudio)
        {
            // 1. Best quality available with exact quality and with correct format
            var selectedFormat1 =  $"bv[ext={vidFormat}]{exactHeight}+ba{exactABR}[ext={audFormat}]";

            // 2. Best quality available within range and with correct format
            var selectedFormat2 = $"bv[ext={vidFormat}]{rangeHeight}+ba{rangeABR}[ext={audFormat}]";

            // 3. Best quality available with exact quality
            var selectedFormat3 = $"bv{exactHeight}+ba{exactABR}";

            // 4. Best quality available within range
            var selectedFormat4 = $"bv{rangeHeight}+ba{rangeABR}";

            // 5. Best one video+audio
            var selectedFormat5 = $"bv{upperBoundHeight}+ba{upperBoundABR}";

            // The order runs from strictest to loosest: extension and exact values, extension and
            // range, exact values, range, then upper bound only.
            return string.Join("/", selectedFormat1, selectedFormat2, selectedFormat3, selectedFormat4, selectedFormat5);
        }
        else if (settings.DownloadType == EDownloadType.Video)
        {
            // 1. Best quality available with exact quality and with correct format
            var selectedFormat1 = $"bv[ext={vidFormat}]{exactHeight}";

            // 2. Best quality available within range and with correct format
            var selectedFormat2 = $"bv[ext={vidFormat}]{rangeHeight}";

            // 3. Best quality available with exact quality
            var selectedFormat3 = $"bv{exactHeight}";

            // 4. Best quality available within range
            var selectedFormat4 = $"bv{rangeHeight}";

            // 5. Best one video
            var selectedFormat5 = $"bv{upperBoundHeight}";

            // The same five-step chain as above, without an audio part.
            return string.Join("/", selectedFormat1, selectedFormat2, selectedFormat3, selectedFormat4, selectedFormat5);
        }
        else if (settings.DownloadType == EDownloadType.Audio)
        {
            // 1. Best quality available with exact quality and with correct format
            var selectedFormat1 = $"ba{exactABR}[ext={audFormat}]";

            // 2. Best quality available within range and with correct format
            var selectedFormat2 = $"ba{rangeABR}[ext={audFormat}]";

            // 3. Best quality available with exact quality
            var selectedFormat3 = $"ba{exactABR}";

            // 4. Best quality available within range
            var selectedFormat4 = $"ba{rangeABR}";

            // 5. Best one audio
            var selectedFormat5 = $"ba{upperBoundABR}";

            // The same chain again, built from audio filters only.
            return string.Join("/", selectedFormat1, selectedFormat2, selectedFormat3, selectedFormat4, selectedFormat5);
        }
        // No selector is produced for a DownloadType outside the three handled values.
        return null;
    }
}
