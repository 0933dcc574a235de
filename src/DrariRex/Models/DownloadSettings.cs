namespace DrariRex.Models;

public enum EDownloadType
{
    VideoAudio,
    VideoAndAudio = VideoAudio,
    Video,
    Audio
}

/// <summary>
/// Ascending: FindVideoQuality walks the values in order and takes the first band that fits.
/// </summary>
public enum EDownloadVideoQuality
{
    P144,
    P240,
    P360,
    P480_SD,
    P720_HD,
    P1080_FHD,
    P1440_2K,
    P2160_4K,
    P4320_8K
}

/// <summary>
/// Ascending: FindAudioQuality walks the values in order and takes the first band that fits.
/// </summary>
public enum EDownloadAudioQuality
{
    Kbps32,
    Kbps64,
    Kbps96,
    Kbps128,
    Kbps160,
    Kbps192,
    Kbps256,
    Kbps320,
    Lossless_FLAC,
    Lossless_WAV
}

/// <summary>
/// The names lowered are yt-dlp's container names.
/// </summary>
public enum EDownloadFileFormat_Video
{
    MP4,
    WEBM,
    MKV
}

public enum EDownloadFileFormat_Audio
{
    MP3,
    M4A,
    WEBM
}

/// <summary>
/// What to download and where; an empty Destination means the last used folder.
/// </summary>
public class DownloadSettings
{
    public EDownloadType DownloadType { get; set; } = EDownloadType.VideoAudio;
    public string Destination { get; set; } = "";
    public string Destination_Last { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
    public EDownloadVideoQuality DownloadVideoQuality { get; set; } = EDownloadVideoQuality.P1080_FHD;
    public EDownloadAudioQuality DownloadAudioQuality { get; set; } = EDownloadAudioQuality.Kbps128;
    public EDownloadFileFormat_Video DownloadFileFormat_Video { get; set; } = EDownloadFileFormat_Video.MP4;
    public EDownloadFileFormat_Audio DownloadFileFormat_Audio { get; set; } = EDownloadFileFormat_Audio.MP3;

    public DownloadSettings Clone()
    {
        return (DownloadSettings)MemberwiseClone();
    }
}
