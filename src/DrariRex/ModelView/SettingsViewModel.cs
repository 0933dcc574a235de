/*
 * Backs the settings window with an editable clone of the current application settings. Edits made
 * through bindings change only the clone until Save or OK hands it to
 * RALVORIA_SettingsManager.NewSettings and persists it. Each bound property reads and writes a
 * field under Settings.Download and raises PropertyChanged so the view refreshes. The three
 * download-type flags act as a radio group over one DownloadType value, and the enabled flags for
 * the video and audio option groups are derived from that value. OK and Cancel close the window
 * only when their command parameter is a Window.
 */
using DrariRex.Models;
using DrariRex.Services;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace DrariRex.ModelView
{
    public class SettingsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Working copy that the window edits; changes reach the manager only through Save or OK.
        /// </summary>
        private AppSettings _settingsCopy;

        public ICommand Command_Browse { get; }
        public ICommand Command_CloseWindow { get; }
        public ICommand SaveCommand { get; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Option lists for the combo boxes, built once per view model from every value each enum
        /// defines, in the order Enum.GetValues returns them.
        /// </summary>
        public List<EDownloadVideoQuality> VideoQualities { get; } = Enum.GetValues(typeof(EDownloadVideoQuality)).Cast<EDownloadVideoQuality>().ToList();
        public List<EDownloadAudioQuality> AudioQualities { get; } = Enum.GetValues(typeof(EDownloadAudioQuality)).Cast<EDownloadAudioQuality>().ToList();
        public List<EDownloadFileFormat_Video> FileFormats_Video { get; } = Enum.GetValues(typeof(EDownloadFileFormat_Video)).Cast<EDownloadFileFormat_Video>().ToList();
        public List<EDownloadFileFormat_Audio> FileFormats_Audio { get; } = Enum.GetValues(typeof(EDownloadFileFormat_Audio)).Cast<EDownloadFileFormat_Audio>().ToList();

        /// <summary>
        /// The clone is taken once, here, so changes made to RALVORIA_SettingsManager.Current
        /// elsewhere after the window opens are not shown in this window.
        /// </summary>
        public SettingsViewModel()
        {
            // Create a deep copy of the settings
            _settingsCopy = RALVORIA_SettingsManager.Current.Clone();

            Command_Browse = new RelayCommand<object>(OnButtonClick_Browse);
            Command_CloseWindow = new RelayCommand<object>(OnButtonClick_CloseWindow);
            SaveCommand = new RelayCommand<object>(OnButtonClick_SaveSettings);
            OkCommand = new RelayCommand<object>(OnButtonClick_OkSettings);
            CancelCommand = new RelayCommand<object>(OnButtonClick_CancelSettings);
        }

        /// <summary>
        /// Wrapper properties such as Destination read through this object, so after a replacement
        /// they return the new values on their next read.
        /// </summary>
        public AppSettings Settings 
        { 
            get => _settingsCopy;
            set
            {
                _settingsCopy = value; 
                OnPropertyChanged(nameof(Settings));
            }
        }

        /// <summary>
        /// Hands the copy to the manager and writes it out; the window stays open afterwards.
        /// </summary>
        private void OnButtonClick_SaveSettings(object commandParameter)
        {
                // Apply copied settings to the original settings
                RALVORIA_SettingsManager.NewSettings(_settingsCopy);
                RALVORIA_SettingsManager.SaveSettings();
        }
        /// <summary>
        /// Saves first, then closes; if the parameter is not a Window, the settings are still saved
        /// and the window simply stays open.
        /// </summary>
        private void OnButtonClick_OkSettings(object commandParameter)
        {
                OnButtonClick_SaveSettings(commandParameter);

                // Close the SettingsWindow
                OnButtonClick_CloseWindow(commandParameter);
        }

        /// <summary>
        /// Discards edits just by closing: the clone is never passed to the manager on this path.
        /// </summary>
        private void OnButtonClick_CancelSettings(object commandParameter)
        {
                // Close the SettingsWindow
                OnButtonClick_CloseWindow(commandParameter);
        }

        /// <summary>
        /// Radio-button style setter: only true is acted on, so a binding that unchecks this option
        /// leaves DownloadType alone and the newly checked option sets it. Both enabled flags are
        /// raised again because they are computed from DownloadType.
        /// </summary>
        public bool Download_VideoAudio
        {
            get => Settings.Download.DownloadType == EDownloadType.VideoAudio;
            set
            {
                if (value)
                {
                    Settings.Download.DownloadType = EDownloadType.VideoAudio;
                    OnPropertyChanged(nameof(Download_VideoAudio));
                    OnPropertyChanged(nameof(IsEnabled_Download_Video));
                    OnPropertyChanged(nameof(IsEnabled_Download_Audio));
                }
            }
        }

        public bool Download_Video
        {
            get => Settings.Download.DownloadType == EDownloadType.Video;
            set 
            { 
                if (value)
                {
                    Settings.Download.DownloadType = EDownloadType.Video;
                    OnPropertyChanged(nameof(Download_Video));
                    OnPropertyChanged(nameof(IsEnabled_Download_Video));
                    OnPropertyChanged(nameof(IsEnabled_Download_Audio));
                }
            }
        }

        public bool Download_Audio
        {
            get => Settings.Download.DownloadType == EDownloadType.Audio;
            set 
            { 
                if (value)
                {
                    Settings.Download.DownloadType = EDownloadType.Audio;
                    OnPropertyChanged(nameof(Download_Audio));
                    OnPropertyChanged(nameof(IsEnabled_Download_Video));
                    OnPropertyChanged(nameof(IsEnabled_Download_Audio));
                }
            }
        }

        /// <summary>
        /// Video options are enabled for VideoAudio or Video, and audio options for VideoAudio or
        /// Audio; for example, choosing Audio makes IsEnabled_Download_Video false and
        /// IsEnabled_Download_Audio true.
        /// </summary>
        public bool IsEnabled_Download_Video => Download_VideoAudio || Download_Video;
        public bool IsEnabled_Download_Audio => Download_VideoAudio || Download_Audio;
        
        /// <summary>
        /// Raises its own change so a bound text box shows the folder that Browse assigns.
        /// </summary>
        public string Destination
        {
            get => Settings.Download.Destination;
            set
            {
                Settings.Download.Destination = value;
                OnPropertyChanged(nameof(Destination));
            }
        }


        /// <summary>
        /// Each Selected property writes straight into the copy's Download section and notifies
        /// only itself.
        /// </summary>
        public EDownloadVideoQuality SelectedVideoQuality
        {
            get => Settings.Download.DownloadVideoQuality;
            set
            {
                Settings.Download.DownloadVideoQuality = value;
                OnPropertyChanged(nameof(SelectedVideoQuality));
            }
        }

        public EDownloadAudioQuality SelectedAudioQuality
        {
            get => Settings.Download.DownloadAudioQuality;
            set
            {
                Settings.Download.DownloadAudioQuality = value;
                OnPropertyChanged(nameof(SelectedAudioQuality));
            }
        }

        public EDownloadFileFormat_Video SelectedFileFormat_Video
        {
            get => Settings.Download.DownloadFileFormat_Video;
            set
            {
                Settings.Download.DownloadFileFormat_Video = value;
                OnPropertyChanged(nameof(SelectedFileFormat_Video));
            }
        }
        public EDownloadFileFormat_Audio SelectedFileFormat_Audio
        {
            get => Settings.Download.DownloadFileFormat_Audio;
            set
            {
                Settings.Download.DownloadFileFormat_Audio = value;
                OnPropertyChanged(nameof(SelectedFileFormat_Audio));
            }
        }

        #region events

        // Event which is invoked when any setting value is changed.
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the caller's name when no argument is given; every call in
        /// this class passes nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Shared by OK and Cancel; a null or non-Window parameter is ignored, which leaves the
        /// window open.
        /// </summary>
        private void OnButtonClick_CloseWindow(object parameter)
        {
            if (parameter is Window window)
            {
                window.Close();
            }
        }
        
       
        /// <summary>
        /// Opens a folder picker that starts at the current destination; only an OK result updates
        /// Destination, so cancelling keeps the old path. The using block disposes the dialog
        /// however it was closed.
        /// </summary>
        private void OnButtonClick_Browse(object commandParameter)
        {
            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true;
                dialog.InitialDirectory = Destination;

                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    Destination = dialog.FileName;
                }
            }
        }


        #endregion
    }
}
