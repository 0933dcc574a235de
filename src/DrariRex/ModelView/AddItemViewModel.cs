/*
 * Backs the add-item window. It takes a URL or search text, fetches video and playlist details
 * through RALVORIA_YTDLP_Service, lets the user choose streams, qualities, formats and a
 * destination folder, and passes the resulting download items to listeners of AddToDownload.
 * GetInfoAsync cancels any earlier fetch, shows a ProcessingView and lets RunGetInfoTask fill
 * Video, VideoPlaylist, the stream lists and the raw formats JSON. FindFormats then lets a
 * temporary download item pick default streams for the current _downloadSettings. The stream,
 * quality and format properties keep each other in step through the shared
 * _isUpdating_QualityFormat flag.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using DrariRex.Helpers;
using DrariRex.Models;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.IO;
using Serilog;
using YoutubeExplode.Videos.Streams;
using DrariRex.Views;
using System.Threading;
using System.Text;
using static DrariRex.Models.RALVORIA_FileDownloader_Download_Item;
using static DrariRex.Models.RALVORIA_VideoStream;
using DrariRex.Services;
using YoutubeExplode.Videos;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using System.Windows.Documents;
using Google.Apis.YouTube.v3;
using Google.Apis.Services;
namespace DrariRex.ModelView
{
    /// <summary>
    /// Setters raise PropertyChanged for their own property and for the computed properties that
    /// read it. This lets the window re-read mode, visibility and enabled states without logic of
    /// its own.
    /// </summary>
    public class AddItemViewModel : INotifyPropertyChanged
    {
        private RALVORIA_VideoInfo _video;               //current video
        private List<RALVORIA_VideoInfo>? _videoPlaylist;//current video playlist
        /// <summary>
        /// Raw formats data returned with the last fetch. FindFormats does nothing until both this
        /// and _video are set.
        /// </summary>
        private string? _videoFormatsJSON;
        /// <summary>
        /// Set when a fetch starts and cleared in the finally blocks. Cancelling it is how a new
        /// fetch dismisses the previous one.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource_GetInfo = null;
        /// <summary>
        /// Task of the latest RunGetInfoTask. The next GetInfoAsync call cancels it and then awaits
        /// it, so the old fetch has finished before a new one starts.
        /// </summary>
        private Task? _currentGetInfoTask;
        /// <summary>
        /// Re-entrancy guard shared by the stream and quality setters. A stream choice maps back to
        /// a quality, and a quality change re-runs FindFormats, which picks a stream. Without the
        /// flag, each would trigger the other.
        /// </summary>
        private bool _isUpdating_QualityFormat = false;//being updated quality/format?
        private bool _isDestinationDirValid;
        private ESearchEngines _selectedSearchEngine;
        private RALVORIA_VideoStream _selectedItemVideo;
        private RALVORIA_VideoStream _selectedItemAudio;
        private BitmapImage _thumbnail;
        /// <summary>
        /// Streams of the current video that carry video. A stream with both video and audio
        /// appears in both lists.
        /// </summary>
        public ObservableCollection<RALVORIA_VideoStream> ItemsVideo { get; } = new ObservableCollection<RALVORIA_VideoStream>();
        public ObservableCollection<RALVORIA_VideoStream> ItemsAudio { get; } = new ObservableCollection<RALVORIA_VideoStream>();
        /// <summary>
        /// Values for the search engine picker. The chosen name is used as the search prefix in
        /// RunGetInfoTask.
        /// </summary>
        public List<ESearchEngines> SearchEngines { get; } = Enum.GetValues(typeof(ESearchEngines)).Cast<ESearchEngines>().ToList();
        private string _SourceUrl;
        private bool _isAdvancedOptions;
        private bool _isPlaylistMode = false;
        /// <summary>
        /// Duration filter bounds in minutes, used only in search mode. A maximum above 180 means
        /// no upper limit.
        /// </summary>
        private int _minDurationMinutes = 1;
        private int _maxDurationMinutes = 15;
        public List<EDownloadVideoQuality> VideoQualities { get; } = Enum.GetValues(typeof(EDownloadVideoQuality)).Cast<EDownloadVideoQuality>().ToList();
        public List<EDownloadAudioQuality> AudioQualities { get; } = Enum.GetValues(typeof(EDownloadAudioQuality)).Cast<EDownloadAudioQuality>().ToList();
        public List<EDownloadFileFormat_Video> FileFormats_Video { get; } = Enum.GetValues(typeof(EDownloadFileFormat_Video)).Cast<EDownloadFileFormat_Video>().ToList();
        public List<EDownloadFileFormat_Audio> FileFormats_Audio { get; } = Enum.GetValues(typeof(EDownloadFileFormat_Audio)).Cast<EDownloadFileFormat_Audio>().ToList();
        //Constructor
        public AddItemViewModel()
        {
            // GetInfo is enabled only while SourceUrl is non-empty. AddToDownload is enabled only
            // when CanButtonClick_AddToDownload accepts the current selection.
            Command_GetInfo = new RelayCommand<object>(OnButtonClick_GetInfo, CanButtonClick_GetInfo);
            Command_PasteFromClipboard = new RelayCommand<object>(OnButtonClick_PasteFromClipboard);
            Command_ClearUrl = new RelayCommand<object>(OnButtonClick_ClearUrl);
            Command_Browse = new RelayCommand<object>(OnButtonClick_Browse);
            Command_AddToDownload = new RelayCommand<object>(OnButtonClick_AddToDownload, CanButtonClick_AddToDownload);
            Command_CloseWindow = new RelayCommand<object>(OnButtonClick_CloseWindow);
            Command_PlaylistSelectAll = new RelayCommand<object>(OnButtonClick_PlaylistSelectAll);
            Command_PlaylistDeselectAll = new RelayCommand<object>(OnButtonClick_PlaylistDeselectAll);
            //
            string clipboardText = Clipboard.GetText();
            // Prefills from the clipboard when it holds a URL. Because the value then equals the
            // clipboard text, the SourceUrl setter also starts a fetch right away.
            if (RALVORIA_Utils.IsUrl(clipboardText))
            {
                SourceUrl = clipboardText;
            }
            // Runs once at start because DestinationDir can come from the stored settings without
            // passing through its setter.
            ValidateDestinationDir();
        }
        public ICommand Command_GetInfo { get; }
        public ICommand Command_PasteFromClipboard { get; }
        public ICommand Command_ClearUrl { get; }
        public ICommand Command_Browse { get; }
        public ICommand Command_AddToDownload { get; }
        public ICommand Command_CloseWindow { get; }
        public ICommand Command_PlaylistSelectAll { get; }
        public ICommand Command_PlaylistDeselectAll { get; }
        /// <summary>
        /// Null when only a playlist, or nothing, was found. Setting it changes the text fields,
        /// thumbnail and mode properties derived from it, so all of them are raised.
        /// </summary>
        public RALVORIA_VideoInfo? Video
        {
            get { return _video; }
            set
            {
                _video = value;
                OnPropertyChanged(nameof(Video));
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(Duration));
                OnPropertyChanged(nameof(Description));
                OnPropertyChanged(nameof(Uploader));
                OnPropertyChanged(nameof(ViewCount));
                OnPropertyChanged(nameof(Thumbnail));
                OnPropertyChanged(nameof(IsSingleVideoMode));
                OnPropertyChanged(nameof(IsPlaylistMode));
                OnPropertyChanged(nameof(IsSingleVideoModeVisible));
                OnPropertyChanged(nameof(IsPlaylistModeVisible));
                OnPropertyChanged(nameof(CanChange_SingleVideo_Playlist_Mode));
            }
        }
        /// <summary>
        /// A non-empty list makes playlist mode available. IsAvailablePlaylist treats an empty list
        /// the same as null.
        /// </summary>
        public List<RALVORIA_VideoInfo>? VideoPlaylist
        {
            get { return _videoPlaylist; }
            set
            {
                _videoPlaylist = value;
                OnPropertyChanged(nameof(VideoPlaylist));
                OnPropertyChanged(nameof(CanChange_SingleVideo_Playlist_Mode));
                OnPropertyChanged(nameof(IsAvailablePlaylist));
                OnPropertyChanged(nameof(IsSingleVideoMode));
                OnPropertyChanged(nameof(IsPlaylistMode));
                OnPropertyChanged(nameof(IsSingleVideoModeVisible));
                OnPropertyChanged(nameof(IsPlaylistModeVisible));
            }
        }
        //URL to download from
        public string SourceUrl
        {
            get
            {
                return _SourceUrl;
            }
            set
            {
                _SourceUrl = value;
                OnPropertyChanged(nameof(SourceUrl));
                // Auto-fetch fires only when the new text exactly equals the clipboard text and is
                // a URL. That covers pasting and the constructor prefill but not typing, so typed
                // text waits for the GetInfo command.
                if (Clipboard.ContainsText())
                {
                    string clipboardText = Clipboard.GetText();
                    if (value == clipboardText && RALVORIA_Utils.IsUrl(value))
                    {
                        _ = GetInfoAsync();
                    }
                }
            }
        }
        //Current video data
        public string? Title => Video?.Title;
        public string? Duration => Video?.DurationToString();
        /// <summary>
        /// Line breaks are converted to the platform newline before binding.
        /// </summary>
        public string? Description => Video?.Description?.Replace("\n", Environment.NewLine);
        public string? Uploader => Video?.Uploader?.Replace("\n", Environment.NewLine);
        /// <summary>
        /// Zero when no video is loaded.
        /// </summary>
        public long ViewCount { get => Video == null ? 0 : Video.ViewCount; }
        /// <summary>
        /// Choosing a video stream, whether by the user or by FindFormats, sets
        /// SelectedVideoQuality to match that stream. This is skipped while the flag is already
        /// set, so a stream picked by FindFormats does not feed into another FindFormats run.
        /// </summary>
        public RALVORIA_VideoStream? SelectedItemVideo
        {
            get => _selectedItemVideo;
            set
            {
                if (_selectedItemVideo != value)
                {
                    _selectedItemVideo = value;
                    OnPropertyChanged(nameof(SelectedItemVideo));
                    // prevent recursive updates
                    if (!_isUpdating_QualityFormat && _selectedItemVideo != null)
                    {
                        _isUpdating_QualityFormat = true;
                        // A null result means the stream has no matching quality value, and the
                        // current quality is kept.
                        EDownloadVideoQuality? tempQuality = _selectedItemVideo.FindVideoQuality();
                        if (tempQuality.HasValue)
                        {
                            if (SelectedVideoQuality != tempQuality.GetValueOrDefault())
                            {
                                SelectedVideoQuality = tempQuality.Value;
                            }
                        }
                        _isUpdating_QualityFormat = false;
                    }
                }
            }
        }
        /// <summary>
        /// Mirrors SelectedItemVideo for audio: the chosen stream's audio quality is copied into
        /// SelectedAudioQuality under the same guard.
        /// </summary>
        public RALVORIA_VideoStream? SelectedItemAudio
        {
            get => _selectedItemAudio;
            set
            {
                if (_selectedItemAudio != value)
                {
                    _selectedItemAudio = value;
                    OnPropertyChanged(nameof(SelectedItemAudio));
                    // prevent recursive updates
                    if (!_isUpdating_QualityFormat && _selectedItemAudio != null)
                    {
                        _isUpdating_QualityFormat = true;
                        EDownloadAudioQuality? tempQuality = _selectedItemAudio.FindAudioQuality();
                        if (tempQuality.HasValue)
                        {
                            if (SelectedAudioQuality != tempQuality.GetValueOrDefault())
                            {
                                SelectedAudioQuality = tempQuality.Value;
                            }
                        }
                        _isUpdating_QualityFormat = false;
                    }
                }
            }
        }
        /// <summary>
        /// Settings this window edits, obtained through Clone of the current download settings.
        /// Each queued item receives a further Clone, and only Destination_Last is written back to
        /// the global settings.
        /// </summary>
        private DownloadSettings _downloadSettings = RALVORIA_SettingsManager.Current.Download.Clone();
        /// <summary>
        /// The three download-type properties act like radio buttons. Only a true assignment
        /// changes the type and re-runs FindFormats; the false sent by the deselected option is
        /// ignored. All dependent flags are raised either way.
        /// </summary>
        public bool Download_VideoAudio
        {
            get => _downloadSettings.DownloadType == EDownloadType.VideoAudio;
            set
            {
                if (value)
                {
                    _downloadSettings.DownloadType = EDownloadType.VideoAudio;
                    FindFormats();
                }
                OnPropertyChanged(nameof(Download_VideoAudio));
                OnPropertyChanged(nameof(Download_Video));
                OnPropertyChanged(nameof(Download_Audio));
                OnPropertyChanged(nameof(IsEnabled_Download_Video));
                OnPropertyChanged(nameof(IsEnabled_Download_Audio));
                OnPropertyChanged(nameof(IsEnabled_Download_AudioOnly));
                OnPropertyChanged(nameof(IsEnabled_Download_VideoID));
                OnPropertyChanged(nameof(IsEnabled_Download_AudioID));
            }
        }
        public bool Download_Video
        {
            get => _downloadSettings.DownloadType == EDownloadType.Video;
            set
            {
                if (value)
                {
                    _downloadSettings.DownloadType = EDownloadType.Video;
                    FindFormats();
                }
                OnPropertyChanged(nameof(Download_VideoAudio));
                OnPropertyChanged(nameof(Download_Video));
                OnPropertyChanged(nameof(Download_Audio));
                OnPropertyChanged(nameof(IsEnabled_Download_Video));
                OnPropertyChanged(nameof(IsEnabled_Download_Audio));
                OnPropertyChanged(nameof(IsEnabled_Download_AudioOnly));
                OnPropertyChanged(nameof(IsEnabled_Download_VideoID));
                OnPropertyChanged(nameof(IsEnabled_Download_AudioID));
            }
        }
        public bool Download_Audio
        {
            get => _downloadSettings.DownloadType == EDownloadType.Audio;
            set
            {
                if (value)
                {
                    _downloadSettings.DownloadType = EDownloadType.Audio;
                    FindFormats();
                }
                OnPropertyChanged(nameof(Download_VideoAudio));
                OnPropertyChanged(nameof(Download_Video));
                OnPropertyChanged(nameof(Download_Audio));
                OnPropertyChanged(nameof(IsEnabled_Download_Video));
                OnPropertyChanged(nameof(IsEnabled_Download_Audio));
                OnPropertyChanged(nameof(IsEnabled_Download_AudioOnly));
                OnPropertyChanged(nameof(IsEnabled_Download_VideoID));
                OnPropertyChanged(nameof(IsEnabled_Download_AudioID));
            }
        }
        /// <summary>
        /// Enables the video quality and format controls for the two types that include video.
        /// </summary>
        public bool IsEnabled_Download_Video
        {
            get
            {
                return Download_VideoAudio || Download_Video;
            }
        }
        public bool IsEnabled_Download_Audio
        {
            get
            {
                return Download_VideoAudio || Download_Audio;
            }
        }
        public bool IsEnabled_Download_AudioOnly
        {
            get
            {
                return Download_Audio;
            }
        }
        /// <summary>
        /// Stream pickers also need a fetched video, because the lists stay empty until
        /// RunGetInfoTask fills them.
        /// </summary>
        public bool IsEnabled_Download_VideoID
        {
            get
            {
                return (Download_VideoAudio || Download_Video) && ItemsVideo.Count > 0;
            }
        }
        public bool IsEnabled_Download_AudioID
        {
            get
            {
                return (Download_VideoAudio || Download_Audio) && ItemsAudio.Count > 0;
            }
        }
        //WhereToSaveTheFile
        public string DestinationDir
        {
            // An empty Destination falls back to the folder used last. The setter writes only
            // Destination, never Destination_Last.
            get => String.IsNullOrEmpty(_downloadSettings.Destination) ? _downloadSettings.Destination_Last : _downloadSettings.Destination;
            set
            {
                _downloadSettings.Destination = value;
                OnPropertyChanged(nameof(DestinationDir));
                ValidateDestinationDir();
            }
        }
        public bool IsDestinationDirValid
        {
            get => _isDestinationDirValid;
            set
            {
                if (_isDestinationDirValid != value)
                {
                    _isDestinationDirValid = value;
                    OnPropertyChanged(nameof(IsDestinationDirValid));
                }
            }
        }
        private void ValidateDestinationDir()
        {
            // Null, empty or whitespace-only paths are invalid without touching the file system.
            if (string.IsNullOrWhiteSpace(DestinationDir))
            {
                IsDestinationDirValid = false;
                return;
            }

            // GetFullPath can throw for malformed paths. Any exception marks the folder invalid
            // instead of escaping into the binding.
            try
            {
                string fullPath = Path.GetFullPath(DestinationDir);
                IsDestinationDirValid = Directory.Exists(fullPath);
            }
            catch (Exception)
            {
                IsDestinationDirValid = false;
            }
        }
        //
        public ESearchEngines SelectedSearchEngine
        {
            get => _selectedSearchEngine;
            set
            {
                if (_selectedSearchEngine != value)
                {
                    _selectedSearchEngine = value;
                    OnPropertyChanged(nameof(SelectedSearchEngine));
                }
            }
        }
        /// <summary>
        /// Negative input is clamped to 0. Raising the minimum above the maximum pushes the maximum
        /// up to it: for example, min 1 and max 15, then setting min to 20, gives max 20. The
        /// nested setter call stops there because the two values are then equal.
        /// </summary>
        public int MinDurationMinutes
        {
            get => _minDurationMinutes;
            set
            {
                if (_minDurationMinutes != value)
                {
                    _minDurationMinutes = Math.Max(0, value);
                    OnPropertyChanged(nameof(MinDurationMinutes));
                    OnPropertyChanged(nameof(MinDurationText));
                    if (_minDurationMinutes > _maxDurationMinutes)
                    {
                        MaxDurationMinutes = _minDurationMinutes;
                    }
                }
            }
        }
        /// <summary>
        /// Same rule in the other direction: lowering the maximum below the minimum pulls the
        /// minimum down. For example, min 5, then setting max to 3, gives min 3.
        /// </summary>
        public int MaxDurationMinutes
        {
            get => _maxDurationMinutes;
            set
            {
                if (_maxDurationMinutes != value)
                {
                    _maxDurationMinutes = Math.Max(0, value);
                    OnPropertyChanged(nameof(MaxDurationMinutes));
                    OnPropertyChanged(nameof(MaxDurationText));
                    if (_maxDurationMinutes < _minDurationMinutes)
                    {
                        MinDurationMinutes = _maxDurationMinutes;
                    }
                }
            }
        }
        /// <summary>
        /// Shown as hours and minutes, so 90 gives 01:30.
        /// </summary>
        public string MinDurationText => TimeSpan.FromMinutes(_minDurationMinutes).ToString(@"hh\:mm");
        /// <summary>
        /// Above 180 minutes the localized no-limit text is shown. This matches RunGetInfoTask,
        /// which then leaves the upper bound out of its filter.
        /// </summary>
        public string MaxDurationText => _maxDurationMinutes > 180 ? RALVORIA_LocalizationManager.GetString("AddItemView_AdvancedSearchOptions_MaxDuration_NoLimit") : TimeSpan.FromMinutes(_maxDurationMinutes).ToString(@"hh\:mm");
        /// <summary>
        /// A quality change made directly re-runs FindFormats, so the selected stream follows the
        /// new quality. When the change comes from a stream setter, the flag is already set and
        /// FindFormats is skipped, leaving that stream choice in place.
        /// </summary>
        public EDownloadVideoQuality SelectedVideoQuality
        {
            get => _downloadSettings.DownloadVideoQuality;
            set
            {
                if (_downloadSettings.DownloadVideoQuality != value)
                {
                    _downloadSettings.DownloadVideoQuality = value;
                    OnPropertyChanged(nameof(SelectedVideoQuality));
                    if (!_isUpdating_QualityFormat)
                    {
                        _isUpdating_QualityFormat = true;
                        FindFormats();
                        _isUpdating_QualityFormat = false;
                    }
                }
            }
        }
        /// <summary>
        /// Audio counterpart of SelectedVideoQuality, using the same guard.
        /// </summary>
        public EDownloadAudioQuality SelectedAudioQuality
        {
            get => _downloadSettings.DownloadAudioQuality;
            set
            {
                if (_downloadSettings.DownloadAudioQuality != value)
                {
                    _downloadSettings.DownloadAudioQuality = value;
                    OnPropertyChanged(nameof(SelectedAudioQuality));
                    if (!_isUpdating_QualityFormat)
                    {
                        _isUpdating_QualityFormat = true;
                        FindFormats();
                        _isUpdating_QualityFormat = false;
                    }
                }
            }
        }
        /// <summary>
        /// Format changes always re-run FindFormats with no guard of their own. The stream it picks
        /// then updates the quality while the stream setter's guard is set, so the chain stops
        /// there.
        /// </summary>
        public EDownloadFileFormat_Video SelectedFileFormat_Video
        {
            get => _downloadSettings.DownloadFileFormat_Video;
            set
            {
                _downloadSettings.DownloadFileFormat_Video = value;
                OnPropertyChanged(nameof(SelectedFileFormat_Video));
                FindFormats();
            }
        }
        public EDownloadFileFormat_Audio SelectedFileFormat_Audio
        {
            get => _downloadSettings.DownloadFileFormat_Audio;
            set
            {
                _downloadSettings.DownloadFileFormat_Audio = value;
                OnPropertyChanged(nameof(SelectedFileFormat_Audio));
                FindFormats();
            }
        }
        public BitmapImage Thumbnail
        {
            get { return _thumbnail; }
            set
            {
                _thumbnail = value;
                OnPropertyChanged(nameof(Thumbnail));
            }
        }
        /// <summary>
        /// Advanced options are unavailable in playlist mode: there the getter reports false and
        /// the setter coerces any value to false before storing it.
        /// </summary>
        public bool IsAdvancedOptions
        {
            get => IsPlaylistMode ? false : _isAdvancedOptions;
            set
            {
                if (IsPlaylistMode)
                {
                    value = false;
                }
                if (_isAdvancedOptions != value)
                {
                    _isAdvancedOptions = value;

                    OnPropertyChanged(nameof(IsStandardOptions));
                    OnPropertyChanged(nameof(IsAdvancedOptions));
                    OnPropertyChanged(nameof(IsStandardOptionsVisible));
                    OnPropertyChanged(nameof(IsAdvancedOptionsVisible));
                }
            }
        }
        public bool IsStandardOptions
        {
            get => !IsAdvancedOptions;
            set => IsAdvancedOptions = !value;
        }
        public Visibility IsStandardOptionsVisible => _isAdvancedOptions ? Visibility.Collapsed : Visibility.Visible;
        public Visibility IsAdvancedOptionsVisible => !_isAdvancedOptions ? Visibility.Collapsed : Visibility.Visible;
        public bool IsPlaylistMode
        {
            get
            {
                // Resolves the effective mode in three cases. With no playlist it is single video;
                // with a playlist but no single video it is forced to playlist mode; only when
                // both exist does the stored choice apply.
                return IsAvailablePlaylist == false ? false : Video == null ? true : _isPlaylistMode;
            }
            set
            {
                // The setter applies the same coercion before storing, so the stored value matches
                // what the getter returns at the time of the call.
                if (IsAvailablePlaylist == false)
                {
                    value = false;
                }
                else if (Video == null)
                {
                    value = true;
                }
                if (value == true)
                {
                    // Switching to playlist mode turns advanced options off first.
                    IsAdvancedOptions = false;
                }
                if (_isPlaylistMode != value)
                {
                    _isPlaylistMode = value;
                    OnPropertyChanged(nameof(IsSingleVideoMode));
                    OnPropertyChanged(nameof(IsPlaylistMode));
                    OnPropertyChanged(nameof(IsSingleVideoModeVisible));
                    OnPropertyChanged(nameof(IsPlaylistModeVisible));
                }
            }
        }
        public bool IsSingleVideoMode
        {
            get => !IsPlaylistMode;
            set => IsPlaylistMode = !value;
        }
        /// <summary>
        /// The single-video panel is hidden in playlist mode and also when no video is loaded.
        /// </summary>
        public Visibility IsSingleVideoModeVisible => IsPlaylistMode || Video == null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility IsPlaylistModeVisible => !IsPlaylistMode ? Visibility.Collapsed : Visibility.Visible;
        public bool IsAvailablePlaylist
        {
            get
            {
                return VideoPlaylist == null ? false : VideoPlaylist.Count > 0;
            }
        }
        public bool CanChange_SingleVideo_Playlist_Mode
        {
            get
            {
                // The mode switch is offered only when both a single video and a non-empty
                // playlist are loaded.
                return IsAvailablePlaylist == false ? false : Video == null ? false : true;
            }
        }
        //
        public event Action<List<RALVORIA_FileDownloader_Download_Item>> AddToDownload;
        //
        private void OnButtonClick_CloseWindow(object parameter)
        {
            // The command parameter is expected to be the window itself; any other value does
            // nothing.
            if (parameter is Window window)
            {
                window.Close();
            }
        }
        /// <summary>
        /// Sets the flag on every playlist entry. CanButtonClick_AddToDownload and
        /// OnButtonClick_AddToDownload both read these flags.
        /// </summary>
        private void OnButtonClick_PlaylistSelectAll(object parameter)
        {
            if (VideoPlaylist != null)
            {
                foreach (RALVORIA_VideoInfo video in VideoPlaylist)
                {
                    video.IsSelected = true;
                }
            }
        }
        private void OnButtonClick_PlaylistDeselectAll(object parameter)
        {
            if (VideoPlaylist != null)
            {
                foreach (RALVORIA_VideoInfo video in VideoPlaylist)
                {
                    video.IsSelected = false;
                }
            }
        }
        /// <summary>
        /// Declared async void because command handlers return void. The awaited fetch catches
        /// cancellation and errors around RunGetInfoTask and reports them in message boxes.
        /// </summary>
        private async void OnButtonClick_GetInfo(object parameter)
        {
            await GetInfoAsync();
        }
        private void OnButtonClick_PasteFromClipboard(object parameter)
        {
            // Going through the setter means the pasted text equals the clipboard text, so a URL
            // starts a fetch automatically.
            SourceUrl = Clipboard.GetText();
        }
        private void OnButtonClick_ClearUrl(object parameter)
        {
            // Empty text disables GetInfo through CanButtonClick_GetInfo.
            SourceUrl = "";
        }
        private void OnButtonClick_Browse(object commandParameter)
        {
            // Folder picker that starts at the current destination. A confirmed choice goes
            // through DestinationDir, so the path is validated again.
            using (CommonOpenFileDialog folderDialog = new CommonOpenFileDialog())
            {
                folderDialog.IsFolderPicker = true;
                folderDialog.InitialDirectory = DestinationDir;
                var result = folderDialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    DestinationDir = folderDialog.FileName;
                }
            }
        }
        private void OnButtonClick_AddToDownload(object parameter)
        {
            var itemsToDownload = new List<RALVORIA_FileDownloader_Download_Item>();
            // The destination is stored in the global settings, so a later window can fall back to
            // it when Destination is empty.
            RALVORIA_SettingsManager.Current.Download.Destination_Last = DestinationDir;
            // Single-video mode yields one item with the streams picked in the window. Each stream
            // is assigned only when the download type uses that kind.
            if (IsSingleVideoMode && Video != null)
            {
                RALVORIA_FileDownloader_Download_Item item = new();
                item.YouTubeVideoInfo = Video;
                if (_downloadSettings.DownloadType == EDownloadType.VideoAudio || _downloadSettings.DownloadType == EDownloadType.Video)
                {
                    item.SelectedStream_Video = SelectedItemVideo;
                }
                if (_downloadSettings.DownloadType == EDownloadType.VideoAudio || _downloadSettings.DownloadType == EDownloadType.Audio)
                {
                    item.SelectedStream_Audio = SelectedItemAudio;
                }
                item.DownloadType = _downloadSettings.DownloadType;
                item.DownloadFileFormat_Video = SelectedFileFormat_Video;
                item.DownloadFileFormat_Audio = SelectedFileFormat_Audio;
                item.DownloadSettings = _downloadSettings.Clone();
                AddToDownload_VideoInfo_Prepare(item);
                itemsToDownload.Add(item);
            }
            // Playlist mode yields one item per selected entry. These items carry no chosen
            // streams, so their names are built from the quality settings. The two modes exclude
            // each other, so only one branch adds items.
            if (IsPlaylistMode && IsAvailablePlaylist)
            {
                foreach (RALVORIA_VideoInfo video in VideoPlaylist)
                {
                    if (video.IsSelected)
                    {
                        RALVORIA_FileDownloader_Download_Item item = new();
                        item.YouTubeVideoInfo = video;
                        item.DownloadType = _downloadSettings.DownloadType;
                        item.DownloadFileFormat_Video = SelectedFileFormat_Video;
                        item.DownloadFileFormat_Audio = SelectedFileFormat_Audio;
                        item.DownloadSettings = _downloadSettings.Clone();
                        AddToDownload_VideoInfo_Prepare(item);
                        itemsToDownload.Add(item);
                    }
                }
            }
            // Raised with whatever was collected, including an empty list, and only if something
            // is subscribed.
            AddToDownload?.Invoke(itemsToDownload);
        }
        /// <summary>
        /// Sets item.FileDest to the destination folder plus a file name built from the title, a
        /// bracketed video part and a bracketed audio part, run through NormalizeFilename, then a
        /// lowercase extension from a format enum. Items with chosen streams are described from
        /// those streams; items without them are described from the quality settings. For example,
        /// a VideoAudio playlist entry titled T becomes "T [Video &lt;video quality&gt;] [Audio
        /// &lt;audio quality&gt;]" with the video format as its extension.
        /// </summary>
        void AddToDownload_VideoInfo_Prepare(RALVORIA_FileDownloader_Download_Item item)
        {
            // Items without video info are left without a destination path.
            if (item == null || item.YouTubeVideoInfo == null)
            {
                return;
            }
            // Set video title as initial name
            string filename = item.Title;
            // Set video quality to the name
            string quality_video = "";
            string quality_audio = "";
            // Set video extension as final
            string extension = null;

            //if specific stream selected
            if (item.Has_SelectedStream_Video() || item.Has_SelectedStream_Audio())
            {
                // The stream whose audio gets described. It starts as the video stream and is
                // replaced by the audio stream when one is chosen.
                RALVORIA_VideoStream stream = null;
                //get video stream
                if (item.Has_SelectedStream_Video() == true)
                {
                    // A chosen video stream means the file takes the video format's extension,
                    // whatever audio is chosen.
                    extension = item.DownloadFileFormat_Video.ToString().ToLower();
                    stream = item.SelectedStream_Video;
                    quality_video += " [Video ";
                    // Add additional information based on the stream type
                    switch (item.SelectedStream_Video.StreamType)
                    {
                        case RALVORIA_VideoStream_StreamType.AudioVideo:
                        case RALVORIA_VideoStream_StreamType.VideoOnly:
                            quality_video += item.SelectedStream_Video.VideoQuality.ToString();
                            break;
                    }
                    // Bitrate preference is vbr, then tbr, then none. For example, vbr 2500 closes
                    // the part as " 2500]".
                    if (item.SelectedStream_Video.vbr != null)
                    {
                        quality_video += " " + item.SelectedStream_Video.vbr.ToString() + "]";
                    }
                    else if (item.SelectedStream_Video.tbr != null)
                    {
                        quality_video += " " + item.SelectedStream_Video.tbr.ToString() + "]";
                    }
                    else
                    {
                        quality_video += "]";
                    }
                }
                //if audio stream is selected - use it, otherwise keep the video stream
                if (item.Has_SelectedStream_Audio() == true)
                {
                    // With no audio stream chosen, a combined video stream still supplies the
                    // audio description. This is how VideoAudio with one combined stream gets both
                    // parts.
                    stream = item.SelectedStream_Audio;
                }
                //describe the audio of the chosen stream, unless the download is video only
                if (stream != null && item.DownloadType != EDownloadType.Video)
                {
                    // Set from the audio format only if no video stream has already fixed the
                    // extension.
                    if (extension == null)
                    {
                        extension = item.DownloadFileFormat_Audio.ToString().ToLower();
                    }
                    quality_audio += " [Audio ";
                    switch (stream.StreamType)
                    {
                        case RALVORIA_VideoStream_StreamType.AudioVideo:
                        case RALVORIA_VideoStream_StreamType.AudioOnly:
                            quality_audio += stream.AudioCodec.ToString();
                            break;
                    }
                    // Bitrate preference here is abr, then tbr, then none.
                    if (stream.abr != null)
                    {
                        quality_audio += " " + stream.abr.ToString() + "]";
                    }
                    else if (stream.tbr != null)
                    {
                        quality_audio += " " + stream.tbr.ToString() + "]";
                    }
                    else
                    {
                        quality_audio += "]";
                    }
                    //if there is no video stream, but only audio is selected - save extension as audio
                    if (item.Has_SelectedStream_Video() == false)
                    {
                        // When only an audio stream is chosen, the file ends with the audio
                        // format's extension.
                        extension = item.DownloadFileFormat_Audio.ToString().ToLower();
                    }
                }
            }
            //if specific stream not selected
            else
            {
                // Without chosen streams, the name uses the requested qualities from the item's
                // own settings. VideoAudio gets both parts and the video extension, because the
                // audio branch only fills an empty extension.
                if (item.DownloadType == EDownloadType.Video || item.DownloadType == EDownloadType.VideoAudio)
                {
                    quality_video += " [Video " + item.DownloadSettings.DownloadVideoQuality.ToString() + "]";
                    extension = item.DownloadSettings.DownloadFileFormat_Video.ToString().ToLower();
                }
                if (item.DownloadType == EDownloadType.Audio || item.DownloadType == EDownloadType.VideoAudio)
                {
                    quality_audio += " [Audio " + item.DownloadSettings.DownloadAudioQuality.ToString() + "]";
                    if (extension == null)
                    {
                        extension = item.DownloadSettings.DownloadFileFormat_Audio.ToString().ToLower();
                    }
                }
            }
            //
            filename += quality_video + quality_audio;
            //
            filename = RALVORIA_Utils.NormalizeFilename(filename);
            //Create full path
            item.FileDest = Path.Combine(DestinationDir, filename + "." + extension);
        }
        //Analyze
        private bool CanButtonClick_GetInfo(object parameter)
        {
            // Any non-empty text is enough; RunGetInfoTask decides whether it is a URL or search
            // terms.
            return !String.IsNullOrEmpty(SourceUrl);
        }
        private bool CanButtonClick_AddToDownload(object parameter)
        {
            // In single-video mode, a video must be loaded and each stream kind the download type
            // needs must be chosen. The destination folder must also exist.
            if(IsSingleVideoMode)
            {
                if (Video == null)
                {
                    return false;
                }
                // A combined stream chosen as video satisfies VideoAudio on its own, without a
                // separate audio stream.
                if ((_downloadSettings.DownloadType == EDownloadType.VideoAudio) &&
                    SelectedItemVideo != null &&
                    SelectedItemVideo.HasVideo() && SelectedItemVideo.HasAudio())
                {
                    return true;
                }
                if (_downloadSettings.DownloadType == EDownloadType.VideoAudio || _downloadSettings.DownloadType == EDownloadType.Video)
                {
                    if (SelectedItemVideo == null)
                    {
                        return false;
                    }
                }
                if (_downloadSettings.DownloadType == EDownloadType.VideoAudio || _downloadSettings.DownloadType == EDownloadType.Audio)
                {
                    if (SelectedItemAudio == null)
                    {
                        return false;
                    }
                }
                if (!IsDestinationDirValid)
                {
                    return false;
                }
            }
            // Playlist mode needs at least one selected entry.
            if (IsPlaylistMode && IsAvailablePlaylist)
            {
                if (VideoPlaylist.Count(video => video.IsSelected) <= 0)
                {
                    return false;
                }
            }
            return true;
        }
        //Event
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the name when this is called from a setter without an
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Cancels and awaits any running fetch before starting a new one. A ProcessingView that
        /// holds the new CancellationTokenSource is shown while RunGetInfoTask runs, and the
        /// finally block closes it whatever the outcome. Cancellation shows the localized canceled
        /// message; other failures show the error text.
        /// </summary>
        private async Task GetInfoAsync()
        {
            // Dismiss existing task
            if (_cancellationTokenSource_GetInfo != null)
            {
                _cancellationTokenSource_GetInfo.Cancel();
                try
                {
                    if (_currentGetInfoTask != null)
                    {
                        // Awaiting ensures the old fetch has stopped writing Video and the stream
                        // lists before the new one starts.
                        await _currentGetInfoTask;
                    }
                }
                catch (OperationCanceledException)
                {
                    // This exception is expected
                }
            }
            //
            _cancellationTokenSource_GetInfo = new CancellationTokenSource();
            var cancellationToken = _cancellationTokenSource_GetInfo.Token;
            // The owner is the currently active window, or null if none is active.
            Window? ownerWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            ProcessingView processingView = new ProcessingView(_cancellationTokenSource_GetInfo)
            {
                Owner = ownerWindow // This makes the window always stay in front of the AddItemView
            };
            // ShowDialog blocks until the dialog closes. It is therefore started from a pool
            // thread and marshalled to the UI thread with Dispatcher.Invoke, and this method goes
            // on to start the fetch instead of waiting for the dialog.
            _ = Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() => processingView.ShowDialog());
            });
            // Stored so that a later call can await it after cancelling.
            _currentGetInfoTask = RunGetInfoTask(cancellationToken);
            try
            {
                await _currentGetInfoTask;
            }
            catch (OperationCanceledException)
            {
                MessageBox.Show(RALVORIA_LocalizationManager.GetString("AddItemView_GetInfo_Canceled"));
            }
            catch (Exception ex)
            {
                MessageBox.Show(RALVORIA_LocalizationManager.GetFormattedString("AddItemView_ErrorOccurred", ex.Message));
            }
            finally
            {
                // The field may already be null, because RunGetInfoTask disposes and clears it in
                // its own finally.
                _cancellationTokenSource_GetInfo?.Dispose(); // Dispose the CancellationTokenSource
                _cancellationTokenSource_GetInfo = null; // Clear the reference
                //Close window
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Closing through the dispatcher ends the dialog, which also releases the pool
                    // thread blocked in Dispatcher.Invoke.
                    processingView.Close();
                });
            }
        }
        /// <summary>
        /// Turns SourceUrl into the query text and fetches video, playlist and formats. It then
        /// refreshes the thumbnail, the stream lists and the default streams. Cancellation is
        /// rethrown to GetInfoAsync; other errors are shown here and not rethrown.
        /// </summary>
        private async Task RunGetInfoTask(CancellationToken cancellationToken)
        {
            try
            {
                // Always true here, so the playlist is requested along with the video.
                bool retrievingPlaylist = true;
                string searchString = "";
                // A URL is passed unchanged; anything else is treated as search text.
                if (RALVORIA_Utils.IsUrl(SourceUrl))
                {
                    searchString = SourceUrl;
                }
                else//search mode
                {
                    string matchFilter = "";
                    // A bound is added only when it narrows the search, so minimum 0 with a
                    // maximum above 180 means no filter. Minutes become seconds: min 1 and max 15
                    // give --match-filter "duration >= 60 & duration <= 900".
                    if (MinDurationMinutes > 0 && MaxDurationMinutes <= 180)
                    {
                        matchFilter = $" --match-filter \"duration >= {MinDurationMinutes * 60} & duration <= {MaxDurationMinutes * 60}\"";
                    }
                    else if (MinDurationMinutes > 0)
                    {
                        matchFilter = $" --match-filter \"duration >= {MinDurationMinutes * 60}\"";
                    }
                    else if (MaxDurationMinutes <= 180)
                    {
                        matchFilter = $" --match-filter \"duration <= {MaxDurationMinutes * 60}\"";
                    }
                    else
                    {
                        matchFilter = "";
                    }
                    // Construct the search string
                    string searchEngine = SelectedSearchEngine.ToString();
                    // Keep the search text inside its quoted argument
                    string searchText = (SourceUrl ?? "").Replace("\"", "").Replace("\\", "");
                    // Engine name, a result count of 100, then the text in single quotes, all
                    // wrapped in double quotes, followed by the filter. For example, ytsearch with
                    // cats gives ytsearch100:'cats' in double quotes.
                    searchString = $"\"{searchEngine}100:'{searchText}'\"{matchFilter}";
                    // Log the search mode
                    RALVORIA_GlobalLogger.Logger.Information("RunGetInfoTask: ytsearch1 mode");
                }
                (Video, VideoPlaylist, _videoFormatsJSON) = await RALVORIA_YTDLP_Service.Get_VideoInfo_YTDL(searchString, cancellationToken, retrievingPlaylist);
                // The tuple assignment above goes through the Video and VideoPlaylist setters, so
                // bindings update. When both come back null the user is told, and the steps below
                // then have nothing to show.
                if (Video == null && VideoPlaylist == null)
                {
                    MessageBox.Show(RALVORIA_LocalizationManager.GetString("AddItemView_GetInfo_Error"));
                }
                // Playlist entries get a minimum thumbnail size of 160 by 90.
                if (VideoPlaylist != null)
                {
                    foreach (RALVORIA_VideoInfo videoInfo in VideoPlaylist)
                    {
                        videoInfo.Thumbnail_MinWidth = 160;
                        videoInfo.Thumbnail_MinHeight = 90;
                    }
                }
                // Old stream choices are cleared before the lists are rebuilt, so a stream from
                // the previous video cannot stay selected.
                SelectedItemVideo = null;
                SelectedItemAudio = null;
                if (Video != null)//if single video was retrieved - update thumbnail, too
                {
                    //Update Thumbnail
                    Thumbnail = null;
                    // Thumbnail is cleared first so the previous image does not stay visible while
                    // the new one loads. It stays null when no thumbnail is found.
                    RALVORIA_VideoThumbnail? thumbnail = Video.Get_VideoThumbnail(800, 800);
                    if (thumbnail != null)
                    {
                        Thumbnail = await RALVORIA_Utils.LoadImageFromUrl(thumbnail.Url);
                    }
                    ItemsVideo.Clear();
                    ItemsAudio.Clear();
                    // A stream with both video and audio goes into both lists.
                    foreach (RALVORIA_VideoStream item in Video.Streams)
                    {
                        if (item.HasVideo())
                        {
                            ItemsVideo.Add(item);
                        }
                        if (item.HasAudio())
                        {
                            ItemsAudio.Add(item);
                        }
                    }
                    // Picks default streams from the fetched formats JSON for the current type,
                    // qualities and formats.
                    FindFormats();
                    //update UI
                    OnPropertyChanged(nameof(ItemsVideo));
                    OnPropertyChanged(nameof(ItemsAudio));
                    OnPropertyChanged(nameof(IsEnabled_Download_Video));
                    OnPropertyChanged(nameof(IsEnabled_Download_Audio));
                    OnPropertyChanged(nameof(IsEnabled_Download_AudioOnly));
                    OnPropertyChanged(nameof(IsEnabled_Download_VideoID));
                    OnPropertyChanged(nameof(IsEnabled_Download_AudioID));
                }
            }
            catch (OperationCanceledException)
            {
                throw; // the caller shows that the request was cancelled
            }
            catch (Exception ex)
            {
                MessageBox.Show(RALVORIA_LocalizationManager.GetFormattedString("AddItemView_ErrorOccurred", ex.Message));
            }
            finally
            {
                //delete cancellation token
                if (_cancellationTokenSource_GetInfo != null)
                {
                    // Runs before GetInfoAsync's own finally, which then finds the field already
                    // null.
                    _cancellationTokenSource_GetInfo.Dispose();
                    _cancellationTokenSource_GetInfo = null;
                }
            }
        }
        /// <summary>
        /// Lets a temporary download item choose video and audio streams from the formats JSON for
        /// the current settings. It then copies the choice into SelectedItemVideo and
        /// SelectedItemAudio for the kinds the type uses. Does nothing before a video and its
        /// formats have been fetched, and an exception leaves the current selection unchanged.
        /// </summary>
        private void FindFormats()
        {
            if (_videoFormatsJSON == null || _video == null)
            {
                return;
            }
            RALVORIA_FileDownloader_Download_Item item = new RALVORIA_FileDownloader_Download_Item();
            item.YouTubeVideoInfo = _video;
            item.DownloadSettings = _downloadSettings;
            try
            {
                // The first flag requests a video stream unless the type is Audio, and the second
                // requests an audio stream unless it is Video, so VideoAudio requests both.
                item.FindFormats(_videoFormatsJSON, _downloadSettings.DownloadType != EDownloadType.Audio, _downloadSettings.DownloadType != EDownloadType.Video);
                if (_downloadSettings.DownloadType != EDownloadType.Audio)
                {
                    // Assigning here goes through the stream setters, which update the qualities
                    // to match under the guard.
                    SelectedItemVideo = item.SelectedStream_Video;
                }
                if (_downloadSettings.DownloadType != EDownloadType.Video)
                {
                    SelectedItemAudio = item.SelectedStream_Audio;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Names are used verbatim as the search prefix in RunGetInfoTask, so renaming a member
        /// changes the query text.
        /// </summary>
        public enum ESearchEngines
        {
            ytsearch,
            scsearch
        }
    }
}
