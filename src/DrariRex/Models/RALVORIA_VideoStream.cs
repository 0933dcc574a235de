/*
 * Describes one stream's format details (container, size, bitrates, codecs, quality, resolution
 * and type) and turns them into a display line and into the app's audio and video quality levels.
 * ToString builds its text from the nested size, bitrate, quality and resolution helpers, each of
 * which picks its own unit. FindAudioQuality and FindVideoQuality walk the quality enums and
 * compare against upper bounds supplied by RALVORIA_YTDLP_Service. The == operator compares the
 * descriptive fields by value.
 */
using DrariRex.Services;

using System;

namespace DrariRex.Models;

/// <summary>
/// Te informacje służą do pomocy przy wyborze porcji danych przy downloadzie
/// </summary>
[Serializable]
public class RALVORIA_VideoStream()
{

    /// <summary>
    /// Url takes part in neither ToString nor the == comparison.
    /// </summary>
    public string Url { get; set; }
    /// <summary>
    /// A struct field, so a stream always has a size. When unset it is zero bytes and shows as "0
    /// B".
    /// </summary>
    public RALVORIA_VideoStream_FileSize Size;
    public RALVORIA_VideoStream_Container Container { get; set; }
    /// <summary>
    /// The three bitrates are nullable. Every check here goes through ?. with &gt; 0, so a null
    /// rate and a zero rate both count as unknown.
    /// </summary>
    public RALVORIA_VideoStream_Bitrate? vbr { get; set; }
    public RALVORIA_VideoStream_Bitrate? abr { get; set; }
    public RALVORIA_VideoStream_Bitrate? tbr { get; set; }
    public string AudioCodec { get; set; }
    public string VideoCodec { get; set; }
    /// <summary>
    /// A struct field. When unset, Label is null and ToString gives " 0p 0fps".
    /// </summary>
    public RALVORIA_VideoStream_VideoQuality VideoQuality;
    public RALVORIA_VideoStream_Resolution VideoResolution { get; set; }
    public RALVORIA_VideoStream_StreamType StreamType { get; set; }

    /// <summary>
    /// The key that Get_FindVideoStream matches on. It is also one of the fields compared by ==.
    /// </summary>
    public string? format_id { get; set; }
    public override string ToString()
    {
        // Container and Size are dereferenced without a null check, so Container must be set
        // before calling this.
        string text = StreamType_string() + ", " + Container.ToString() + ", " + Size.ToString();

        // The total bitrate is shown only when neither the video nor the audio bitrate is known,
        // to avoid listing a rate twice.
        if (vbr?.BitsPerSecond > 0 || abr?.BitsPerSecond > 0)
        {
        }
        else
        {
            if (tbr?.BitsPerSecond > 0)
            {
                text += ", TBR:" + tbr.ToString();
            }
        }

        // Quality and resolution are appended even when unset, while the video bitrate is added
        // only when positive.
        if (HasVideo())
        {
            text += ", Video:" + VideoQuality.ToString() + ", " + VideoResolution.ToString();
            if (vbr?.BitsPerSecond > 0)
            {
                text += ", " + vbr.ToString();
            }
        }

        // Only abr is shown for audio. The total rate was already handled above.
        if (HasAudio())
        {
            if (abr?.BitsPerSecond > 0)
            {
                text += ", Audio:" + abr.ToString();
            }
        }

        return text;
    }

    public string StreamType_string()
    {
        // None, or any unnamed value, gives an empty string, so ToString then starts with ", ".
        return StreamType switch
        {
            RALVORIA_VideoStream_StreamType.AudioVideo => "Obraz i dzwięk",
            RALVORIA_VideoStream_StreamType.VideoOnly => "Obraz",
            RALVORIA_VideoStream_StreamType.AudioOnly => "Dźwięk",
            _ => ""
        };
    }

    public bool HasVideo()
    {
        return StreamType == RALVORIA_VideoStream_StreamType.VideoOnly || StreamType == RALVORIA_VideoStream_StreamType.AudioVideo;
    }

    public bool HasAudio()
    {
        return StreamType == RALVORIA_VideoStream_StreamType.AudioOnly || StreamType == RALVORIA_VideoStream_StreamType.AudioVideo;
    }

    /// <summary>
    /// Returns null for a stream without audio, or when neither abr nor tbr is positive.
    /// </summary>
    public EDownloadAudioQuality? FindAudioQuality()
    {
        // Dostosuj Kbps do przedziału
        if (!HasAudio())
        {
            return null;
        }

        double bitsPerSecond_Kb = 0;

        // Możesz napotkać różnego rodzaju informacje o jakości strumienia audio
        if (abr != null && abr.BitsPerSecond > 0)
        {
            // Jeżeli jest podana bitrata dla dźwięku w Kb/s to użyj wprost tej wartości
            bitsPerSecond_Kb = abr.KiloBitsPerSecond;
        }
        else
        {
            if (tbr != null && tbr.BitsPerSecond > 0)
            {
                // Informacja o całkowitej przepływności na kanał audio i wideo razem. 
                // Empirycznie przyjmij mniej więcej 25% tej wartości jako bitrate audio
                bitsPerSecond_Kb = tbr.KiloBitsPerSecond;
                // Example: a tbr of 1000 Kbit/s is treated as 250 Kbit/s of audio.
                bitsPerSecond_Kb *= 0.25;
            }
            else
            {
                return null;
            }
        }


        // Konwertuj bitrate na jakość audio
        foreach (EDownloadAudioQuality audioQuality in Enum.GetValues(typeof(EDownloadAudioQuality)))
        {
            // The scan takes the first level, in Enum.GetValues order (ascending underlying
            // value), whose upper bound is above the rate. This yields the nearest level only if
            // the bounds rise in that same order.
            int audioQuality_bitrate = RALVORIA_YTDLP_Service.Get_AudioBitrate_RangeUpper(audioQuality);
            if(bitsPerSecond_Kb < audioQuality_bitrate)
            {
                return audioQuality;
            }
        }

        // Reached when the rate is at or above every level's bound.
        return EDownloadAudioQuality.Kbps320;
    }

    public EDownloadVideoQuality? FindVideoQuality()
    {
        // Dostosuj height na jakość wideo
        if(!HasVideo() || VideoResolution.Height == 0)
        {
            return null;
        }

        // Konwertuj Height na jakość wideo
        foreach (EDownloadVideoQuality videoQuality in Enum.GetValues(typeof(EDownloadVideoQuality)))
        {
            int videoQuality_height = RALVORIA_YTDLP_Service.Get_VideoHeight_RangeUpper(videoQuality);
            // The comparison is strict, so a height equal to a level's bound falls to the next
            // level. For example, with a bound of 720 a 720-pixel stream does not match that
            // level.
            if (VideoResolution.Height < videoQuality_height)
            {
                return videoQuality;
            }
        }

        // Reached when the height is at or above every level's bound.
        return EDownloadVideoQuality.P4320_8K;
    }


    #region == and !=
    /// <summary>
    /// Compares by value over every descriptive field, but Url is ignored. Equals and GetHashCode
    /// are not overridden, so collections still use reference equality.
    /// </summary>
    public static bool operator ==(RALVORIA_VideoStream? stream1, RALVORIA_VideoStream? stream2)
    {
        // Two nulls are equal, and a null against a non-null is unequal. That lets the null checks
        // that follow use a plain ==.
        if (stream1 is null && stream2 is null)
        {
            return true;
        }

        if (stream1 is null || stream2 is null)
        {
            return false;
        }

        // Containers are compared by Name through ?., so two null containers count as equal.
        // Because BitsPerSecond is lifted to long?, a null bitrate differs from a zero one.
        if (stream1!.Container?.Name != stream2!.Container?.Name ||
            stream1!.Size.Bytes != stream2!.Size.Bytes ||
            stream1!.vbr?.BitsPerSecond != stream2!.vbr?.BitsPerSecond ||
            stream1!.abr?.BitsPerSecond != stream2!.abr?.BitsPerSecond ||
            stream1!.tbr?.BitsPerSecond != stream2!.tbr?.BitsPerSecond ||
            stream1!.AudioCodec != stream2!.AudioCodec ||
            stream1!.VideoCodec != stream2!.VideoCodec ||
            stream1!.VideoQuality.Label != stream2!.VideoQuality.Label ||
            stream1!.VideoQuality.MaxHeight != stream2!.VideoQuality.MaxHeight ||
            stream1!.VideoQuality.Framerate != stream2!.VideoQuality.Framerate ||
            stream1!.VideoResolution.Width != stream2!.VideoResolution.Width ||
            stream1!.VideoResolution.Height != stream2!.VideoResolution.Height ||
            stream1!.StreamType != stream2!.StreamType ||
            stream1!.format_id != stream2!.format_id)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Defined through == so the two operators always agree.
    /// </summary>
    public static bool operator !=(RALVORIA_VideoStream? stream1, RALVORIA_VideoStream? stream2)
    {
        return !(stream1 == stream2);
    }


    #endregion



    #region Small classes and structures
    /// <summary>
    /// None is the default value, and for it both HasVideo and HasAudio are false.
    /// </summary>
    public enum RALVORIA_VideoStream_StreamType
    {
        None = 0,

        AudioVideo = 1,

        VideoOnly = 2,

        AudioOnly = 3
    }

    /// <summary>
    /// ToString returns Name as it is, so a null Name yields null.
    /// </summary>
    public class RALVORIA_VideoStream_Container
    {
        public string Name;

        /// <summary>
        /// The match ignores case, so "M4A" counts. Any other name, including null, gives false.
        /// </summary>
        public bool IsAudioOnly
        {
            get
            {
                return string.Equals(Name, "mp3", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(Name, "m4a", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(Name, "wav", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(Name, "wma", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(Name, "ogg", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(Name, "aac", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(Name, "opus", StringComparison.OrdinalIgnoreCase);
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A value type. Copies of a stream's Size are independent, and the default is zero bytes.
    /// </summary>
    public struct RALVORIA_VideoStream_FileSize
    {
        public long Bytes;

        public double KiloBytes
        {
            get
            {
                // The units use 1024 steps. Example: 1536 bytes shows as "1.5 KB" and 500 bytes as
                // "500 B".
                return (double)Bytes / 1024;
            }
        }

        public double MegaBytes
        {
            get
            {
                return KiloBytes / 1024;
            }
        }

        public double GigaBytes
        {
            get
            {
                return MegaBytes / 1024;
            }
        }

        /// <summary>
        /// Tests the same thresholds in the same order as GetLargestWholeNumberValue, so the symbol
        /// always matches the value. Math.Abs picks units by magnitude, so negative counts also
        /// work.
        /// </summary>
        private string GetLargestWholeNumberSymbol()
        {
            if (Math.Abs(GigaBytes) >= 1)
            {
                return "GB";
            }
            if (Math.Abs(MegaBytes) >= 1)
            {
                return "MB";
            }
            if (Math.Abs(KiloBytes) >= 1)
            {
                return "KB";
            }

            return "B";
        }

        private double GetLargestWholeNumberValue()
        {
            if (Math.Abs(GigaBytes) >= 1)
            {
                return GigaBytes;
            }
            if (Math.Abs(MegaBytes) >= 1)
            {
                return MegaBytes;
            }
            if (Math.Abs(KiloBytes) >= 1)
            {
                return KiloBytes;
            }

            // Below 1024 bytes the raw count is returned, for example 800 bytes gives "800 B".
            return Bytes;
        }

        public override string ToString()
        {
            // "0.##" keeps at most two decimals, rounding the rest away. For example, 1,600,000
            // bytes is 1562.5 KB, then 1.5259 MB, shown as "1.53 MB". The decimal separator
            // follows the current culture.
            return $"{GetLargestWholeNumberValue():0.##} {GetLargestWholeNumberSymbol()}";
        }
    }

    /// <summary>
    /// A class, unlike the size struct, which is why the bitrate fields on the stream can be null.
    /// </summary>
    public class RALVORIA_VideoStream_Bitrate
    {
        public long BitsPerSecond;

        public double KiloBitsPerSecond
        {
            get
            {
                // Also uses 1024 steps, not 1000. Example: 131072 bit/s shows as "128 Kbit/s".
                return (double)BitsPerSecond / 1024;
            }
        }

        public double MegaBitsPerSecond
        {
            get
            {
                return KiloBitsPerSecond / 1024;
            }
        }

        public double GigaBitsPerSecond
        {
            get
            {
                return MegaBitsPerSecond / 1024;
            }
        }

        /// <summary>
        /// Mirrors the size helper: the same thresholds in the same order, with bit units.
        /// </summary>
        private string GetLargestWholeNumberSymbol()
        {
            if (Math.Abs(GigaBitsPerSecond) >= 1)
            {
                return "Gbit/s";
            }
            if (Math.Abs(MegaBitsPerSecond) >= 1)
            {
                return "Mbit/s";
            }
            if (Math.Abs(KiloBitsPerSecond) >= 1)
            {
                return "Kbit/s";
            }

            return "Bit/s";
        }

        private double GetLargestWholeNumberValue()
        {
            if (Math.Abs(GigaBitsPerSecond) >= 1)
            {
                return GigaBitsPerSecond;
            }
            if (Math.Abs(MegaBitsPerSecond) >= 1)
            {
                return MegaBitsPerSecond;
            }
            if (Math.Abs(KiloBitsPerSecond) >= 1)
            {
                return KiloBitsPerSecond;
            }

            // Below 1024 bit/s the raw rate is returned, for example 800 gives "800 Bit/s".
            return BitsPerSecond;
        }

        public override string ToString()
        {
            // Rounds in the same way as the size text. For example, 1,572,864 bit/s is 1536
            // Kbit/s, then 1.5 Mbit/s, shown as "1.5 Mbit/s".
            return $"{GetLargestWholeNumberValue():0.##} {GetLargestWholeNumberSymbol()}";
        }
    }

    public struct RALVORIA_VideoStream_VideoQuality
    {
        public string Label;
        public int MaxHeight;
        public int Framerate;

        public override string ToString()
        {
            // For example, Label "HD", MaxHeight 1080 and Framerate 30 give "HD 1080p 30fps".
            return $"{Label} {MaxHeight}p {Framerate}fps";
        }
    }

    public struct RALVORIA_VideoStream_Resolution
    {
        public int Width;
        public int Height;

        public override string ToString()
        {
            // For example, 1920 by 1080 gives "1920x1080". An unset resolution gives "0x0".
            return $"{Width}x{Height}";
        }
    }
    #endregion Small classes and structures
}
