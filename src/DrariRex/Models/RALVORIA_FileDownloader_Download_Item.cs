/*
 * Holds the state of one download entry for a data-bound view: its video metadata, chosen video
 * and audio streams, destination path, status and progress. Most setters raise PropertyChanged for
 * their own name and for the properties derived from it, and changes raised by the attached
 * RALVORIA_VideoInfo are passed on under the same names. The Status and Progress setters both
 * maintain Status_OccurredError, which StatusSimplified checks before Status. FindFormats gets
 * format ids from RALVORIA_YTDLP_Service and looks them up in the video's stream list to fill the
 * stream slots.
 */
using DrariRex.Helpers;
using DrariRex.Services;

using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace DrariRex.Models;


public class RALVORIA_FileDownloader_Download_Item : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Moves the event subscription to the new object, so only the current info's changes are
    /// passed on. Without the unsubscribe, a replaced object would still raise changes on this item
    /// and keep a reference to it through the handler. Assigning the same reference does nothing.
    /// </summary>
    public RALVORIA_VideoInfo? YouTubeVideoInfo
    {
        get => _YouTubeVideoInfo;
        set
        {
            if (_YouTubeVideoInfo != value)
            {
                // Unsubscribe from the old object
                if (_YouTubeVideoInfo != null)
                {
                    _YouTubeVideoInfo.PropertyChanged -= VideoInfoPropertyChanged;
                }

                _YouTubeVideoInfo = value;

                // Subscribe to the new object
                if (_YouTubeVideoInfo != null)
                {
                    _YouTubeVideoInfo.PropertyChanged += VideoInfoPropertyChanged;
                }


                OnDataChanged();
                OnPropertyChanged(nameof(YouTubeVideoInfo));
            }
        }
    }

    private RALVORIA_VideoInfo? _YouTubeVideoInfo;


    /// <summary>
    /// Each stream setter raises YouTubeVideoInfo and SelectedStream_Description, so the
    /// description is read again after every selection.
    /// </summary>
    public RALVORIA_VideoStream SelectedStream_Video
    {
        get => _SelectedStream_Video;

        set
        {
            _SelectedStream_Video = value;

            OnPropertyChanged(nameof(YouTubeVideoInfo));
            OnPropertyChanged(nameof(SelectedStream_Description));
        }
    }
    
    public RALVORIA_VideoStream SelectedStream_Audio
    {
        get => _SelectedStream_Audio;

        set
        {
            _SelectedStream_Audio = value;

            OnPropertyChanged(nameof(YouTubeVideoInfo));
            OnPropertyChanged(nameof(SelectedStream_Description));
        }
    }

    #region Implementation
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    /// <summary>
    /// Passes each change on under the same name. For example, when the info finishes loading its
    /// image and raises Thumbnail, a binding to this item's Thumbnail refreshes too.
    /// </summary>
    private void VideoInfoPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(e.PropertyName!);
    }

    private RALVORIA_VideoStream _SelectedStream_Video;
    private RALVORIA_VideoStream _SelectedStream_Audio;

    /// <summary>
    /// FileDest_Dir and FileDest_FileName are computed from this path on every read, so they are
    /// notified here. For example, C:\out\clip.mp4 gives C:\out and clip.mp4.
    /// </summary>
    public string FileDest
    {
        get => _FileDest;
        set
        {
            _FileDest = value;
            OnDataChanged();
            OnPropertyChanged(nameof(FileDest));
            OnPropertyChanged(nameof(FileDest_Dir));
            OnPropertyChanged(nameof(FileDest_FileName));
        }
    }
    public string? FileDest_Dir => Path.GetDirectoryName(FileDest);
    public string? FileDest_FileName => Path.GetFileName(FileDest);

    /// <summary>
    /// Video text comes first, and the comma separator is added only when that text is non-empty.
    /// Both streams give "video, audio", one gives only its text, and none gives an empty string.
    /// </summary>
    public string SelectedStream_Description
    {
        get
        {
            string ret = "";


            if (Has_SelectedStream_Video())
            {
                ret = SelectedStream_Video.ToString();
            }
            if (Has_SelectedStream_Audio())
            {
                if (!string.IsNullOrEmpty(ret))
                {
                    ret += ", ";
                }
                ret += SelectedStream_Audio.ToString();
            }

            return ret;
        }
    }

    public EDownloadType DownloadType
    {
        get
        {
            return _downloadType;
        }
        set
        {
            _downloadType = value;
            OnPropertyChanged(nameof(DownloadType));
        }
    }
    /// <summary>
    /// Precondition: YouTubeVideoInfo must be set, or reading this throws a NullReferenceException.
    /// </summary>
    public string Duration => YouTubeVideoInfo!.DurationToString();


    /// <summary>
    /// The Status setter sets this when leaving an error status and clears it when leaving
    /// Downloaded; a rising Progress also clears it. While it is true, StatusSimplified reports
    /// Error whatever Status holds.
    /// </summary>
    public bool Status_OccurredError { get; set; }  // Zbyt długo bierze, by realizować jak Status

    #region Status - CanStart, StartedRunningNow, StopRequested, Stopped, Downloaded
    /// <summary>
    /// StatusHasError, StatusSimplified and the Status setter all test for a negative value, so any
    /// new error member must be negative.
    /// </summary>
    public enum EStatus : int
    {
        // Statusy ujemne oznaczają błędy
        Error = -1,
        ErrorRefreshing = -2,
        ErrorRefreshedFormatIsNotAvailable = -3,
        Error403 = -4,
        ErrorRequestedFormatIsNotAvailable = -5,
        ErrorDestDir = -6,
        ErrorSourceNotExist = -7,
        ErrorCookieAuthenticationRequired = -8,
        ErrorCookieUsing = -9,

        // Statusy dodatnie wskazują postęp operacji, ale też  obejmują zatrzymanie operacji "Stopped" jako "Positive" - Stopped", "Downloaded"

        CanStart = 0,
        StartingRunningNow = 1,
        StartedRunningNow = 2,
        Stopped = 3,
        Downloaded = 4,
        StartedRefreshing = 5,
    }
    public enum EStatusSimplified
    {
        Downloaded,
        CanStart,
        Stopped,
        Working,
        Error
    }

    #endregion
    /// <summary>
    /// The flag is judged by the status being left, not the new one. Moving from Error403 to
    /// CanStart sets Status_OccurredError, so the item still shows Error until Progress rises.
    /// Leaving Downloaded clears the flag. IsRunning is announced on every change.
    /// </summary>
    public EStatus Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                // Jeżeli jest pozytywny status to ustaw wcześniejsze informacje o erroerze przy downloadzie tak, 
                // by zniwelować wrażenie po stronie usera, że pojawił się jeszcze jakiś błąd.
                if ((int)_status < 0)   // np. Bład 403 czy "format nie istnieje"
                {
                    Status_OccurredError = true;
                }
                else if (_status == EStatus.Downloaded)
                {
                    Status_OccurredError = false;
                }



                // Read after the flag update but before the new status is stored, so the
                // comparison reflects only the status change. For example, Error403 to CanStart
                // gives Error both times and raises no StatusSimplified notice.
                EStatusSimplified statusSimplified_CurrentValue = StatusSimplified;


                _status = value;
                OnDataChanged();
                OnPropertyChanged(nameof(Status));
                if (statusSimplified_CurrentValue != StatusSimplified)
                {
                    OnPropertyChanged(nameof(StatusSimplified));
                }
                OnPropertyChanged(nameof(IsRunning));
            }
        }
    }
    /// <summary>
    /// The flag takes priority, then any negative status maps to Error. The default branch handles
    /// integer values that have no named member, and shows them as Stopped.
    /// </summary>
    public EStatusSimplified StatusSimplified
    {
        get
        {
            if(Status_OccurredError)
            {
                return EStatusSimplified.Error;
            }

            if((int)Status < 0)
            {
                return EStatusSimplified.Error;
            }

            switch(Status)
            {
                case EStatus.CanStart:
                    return EStatusSimplified.CanStart;

                case EStatus.Stopped:
                    return EStatusSimplified.Stopped;

                case EStatus.StartingRunningNow:
                case EStatus.StartedRunningNow:
                case EStatus.StartedRefreshing:
                    return EStatusSimplified.Working;

                case EStatus.Downloaded:
                    return EStatusSimplified.Downloaded;

                default:
                    return EStatusSimplified.Stopped;
            }
        }
    }

    public bool StatusHasError()
    {
        return ((int)Status < 0);
    }

    public bool StopDownloadRequested
    {
        get => _stopDownloadRequested;
        set => _stopDownloadRequested = value;
    }                       // Flaga zgłoszenia zatrzymania operacji, ale wszyscy dopiero za jakiś czas nie widzą tego zlecenia

    /// <summary>
    /// While the status is an error, a stored 100 is reported as 99, so a failed item does not look
    /// complete. A rising value clears Status_OccurredError and announces StatusSimplified; a
    /// falling value leaves the flag as it is.
    /// </summary>
    public double Progress
    {
        get
        {
            if (_progress == 100 && StatusHasError())
            {
                return 99;
            }
            return _progress;
        }
        set
        {
            if (_progress != value)
            {
                if (_progress < value && Status_OccurredError)
                {
                    Status_OccurredError = false;
                    OnPropertyChanged(nameof(StatusSimplified));
                }

                _progress = value;
                OnDataChanged();
                OnPropertyChanged(nameof(Progress));
            }
        }
    }

    public DownloadSettings DownloadSettings;

    private EDownloadType _downloadType;
    private string _FileDest;
    private EStatus _status;
    private bool _stopDownloadRequested;
    private double _progress;

    public string? Title => _YouTubeVideoInfo?.Title;

    /// <summary>
    /// StartedRefreshing counts as Working in StatusSimplified but not as running here.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            EStatus status = _status;

            if (status == EStatus.StartingRunningNow || status == EStatus.StartedRunningNow)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Only the CanStart status passes, and only without a pending stop request. Error, stopped,
    /// running and downloaded items are refused.
    /// </summary>
    public bool CanStart()
    {
        // Nie startuj od razu tego czego nie udało się odświeżyć
        if (_status == EStatus.CanStart && StopDownloadRequested == false)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// A combined AudioVideo stream passes both this check and Has_SelectedStream_Audio, so one
    /// stream can count as both video and audio.
    /// </summary>
    public bool Has_SelectedStream_Video()
    {
        return
            SelectedStream_Video != null &&
            SelectedStream_Video.format_id != null &&
            SelectedStream_Video.format_id != "" &&
            (SelectedStream_Video.StreamType == RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.AudioVideo || SelectedStream_Video.StreamType == RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.VideoOnly);
    }
    public bool Has_SelectedStream_Audio()
    {
        return
            SelectedStream_Audio != null &&
            SelectedStream_Audio.format_id != null &&
            SelectedStream_Audio.format_id != "" &&
            (SelectedStream_Audio.StreamType == RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.AudioVideo || SelectedStream_Audio.StreamType == RALVORIA_VideoStream.RALVORIA_VideoStream_StreamType.AudioOnly);
    }

    [Newtonsoft.Json.JsonIgnore]
    public BitmapImage? Thumbnail
    {
        get
        {
            if (YouTubeVideoInfo != null)
            {
                return YouTubeVideoInfo.Thumbnail;

            }
            return null;
        }
    }

    #region Metoda znajdowania formatów
    /// <summary>
    /// Returns a bit mask: 1 when a video stream was selected, 2 when an audio stream was. It
    /// returns 0 for null input or when the id lookup throws. FindVideo and FindAudio limit which
    /// slots are touched. For an audio-type download, the combined id fills the audio slot. If both
    /// ids match streams, the slot ends with the second id's stream and the result is 2.
    /// </summary>
    public int FindFormats(string? videoFormatsJSON, bool FindVideo = true, bool FindAudio = true)
    {
        if (videoFormatsJSON == null || YouTubeVideoInfo == null)
        {
            return 0;
        }

        int foundFormats = 0;

        string? LookingFor_AVFormat = null;
        string? LookingFor_AudioFormat = null;
        try
        {
            // Znajdź wybrane formaty wideo z wynikowego JSONA
            (LookingFor_AVFormat, LookingFor_AudioFormat) = RALVORIA_YTDLP_Service.Find_SelectedFormat_ids(videoFormatsJSON, DownloadSettings);
        }
        catch (Exception)
        {
        }


        if (LookingFor_AVFormat != null)
        {
            if (DownloadSettings.DownloadType != EDownloadType.Audio)
            {
                if (FindVideo)
                {
                    SelectedStream_Video = YouTubeVideoInfo!.Get_FindVideoStream(LookingFor_AVFormat)!;
                    if (SelectedStream_Video != null)
                    {
                        foundFormats += 1;
                    }
                }
            }
            else
            {
                if (FindAudio)
                {
                    SelectedStream_Audio = YouTubeVideoInfo!.Get_FindVideoStream(LookingFor_AVFormat)!;
                    if (SelectedStream_Audio != null)
                    {
                        foundFormats += 2;
                    }
                }
            }
        }

        // This may overwrite an audio stream picked above. When both match, the audio bit is set
        // once, so the result stays within 3.
        if (LookingFor_AudioFormat != null)
        {
            if (FindAudio)
            {
                SelectedStream_Audio = YouTubeVideoInfo!.Get_FindVideoStream(LookingFor_AudioFormat)!;
                if (SelectedStream_Audio != null)
                {
                    foundFormats |= 2;
                }
            }
        }

        return foundFormats;
    }
    #endregion


 
    private BitmapImage? _thumbnail;
    /// <summary>
    /// |= is used instead of || so the .part path is removed even when the first removal reports
    /// true. The result is true if either call reports true.
    /// </summary>
    public bool RemoveFromDisk()
    {
        bool ret = false;


        ret |= RALVORIA_Utils.RemoveFileFromDisk(FileDest);
        ret |= RALVORIA_Utils.RemoveFileFromDisk(FileDest + ".part");

        return ret;
    }
    #region Settings
    public EDownloadFileFormat_Video DownloadFileFormat_Video;
    public EDownloadFileFormat_Audio DownloadFileFormat_Audio;
    #endregion Settings


    private bool _thumbnailLoading = false;
    /// <summary>
    /// Empty hook, called after changes to the video info, destination, status and progress;
    /// derived classes can override it.
    /// </summary>
    protected virtual void OnDataChanged()
    {

    }
}
