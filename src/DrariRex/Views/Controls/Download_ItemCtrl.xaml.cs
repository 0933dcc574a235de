/*
 * Provides a row control for one download item, with per-row commands built on first access as
 * RelayCommands that take the item as their parameter. Start/stop and both removal commands do not
 * change the list themselves: they pass the item on to ICommand dependency properties set by the
 * host, after checking CanExecute, so the host keeps control of the list. Both removals first ask
 * for confirmation in a localized Yes/No box, and the disk variant deletes the file before passing
 * the item on. The open file, open folder and open page commands hand a path or URL to the shell,
 * and any failure is written to the console rather than thrown.
 */
using DrariRex.Models;
using DrariRex.Services;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace DrariRex.Views.Controls
{
    public partial class Download_ItemCtrl : System.Windows.Controls.UserControl
    {
        public Download_ItemCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The host supplies this command, and it receives the item when the row's start/stop
        /// command runs. It defaults to null, in which case the row's command does nothing.
        /// </summary>
        public static readonly DependencyProperty Command_ItemCtrl_StartStopDownloadForceProperty =
            DependencyProperty.Register("Command_ItemCtrl_StartStopDownloadForce", typeof(ICommand), typeof(Download_ItemCtrl), new PropertyMetadata(null));

        public ICommand Command_ItemCtrl_StartStopDownloadForce
        {
            get => (ICommand)GetValue(Command_ItemCtrl_StartStopDownloadForceProperty);
            set => SetValue(Command_ItemCtrl_StartStopDownloadForceProperty, value);
        }

        // Zdefiniuj właściwość zależną
        public static readonly DependencyProperty Command_ItemCtrl_RemoveFromListProperty =
            DependencyProperty.Register("Command_ItemCtrl_RemoveFromList", typeof(ICommand), typeof(Download_ItemCtrl), new PropertyMetadata(null));

        // Ustaw właściwość
        public ICommand Command_ItemCtrl_RemoveFromList
        {
            get => (ICommand)GetValue(Command_ItemCtrl_RemoveFromListProperty);
            set => SetValue(Command_ItemCtrl_RemoveFromListProperty, value);
        }

        private RelayCommand<RALVORIA_FileDownloader_Download_Item> _command_StartStopDownloadForce;

        public ICommand Command_StartStopDownloadForce
        {
            get
            {
                // The command is created on the first get and stored in the field, so every later
                // get returns the same instance. The other command properties follow the same
                // pattern.
                return _command_StartStopDownloadForce ?? (_command_StartStopDownloadForce = new RelayCommand<RALVORIA_FileDownloader_Download_Item>(
                    Command_StartStopDownloadForce_Execute,
                    Command_StartStopDownloadForce_CanExecute
                    ));
            }
        }
        /// <summary>
        /// Enabled for any non-null item whose simplified status is not Downloaded; a finished
        /// download cannot be restarted from the row.
        /// </summary>
        private bool Command_StartStopDownloadForce_CanExecute(RALVORIA_FileDownloader_Download_Item item)
        {
            if (item == null) return false;

            if (item.StatusSimplified != RALVORIA_FileDownloader_Download_Item.EStatusSimplified.Downloaded)
                return true;

            return false;
        }
        private void Command_StartStopDownloadForce_Execute(RALVORIA_FileDownloader_Download_Item item)
        {
            // Passing the item on takes two checks: the host command must be set, and it must
            // accept the item itself. The host can therefore refuse an item even after this row's
            // own CanExecute allowed it.
            if (Command_ItemCtrl_StartStopDownloadForce != null)
            {
                if (Command_ItemCtrl_StartStopDownloadForce.CanExecute(item))
                {
                    Command_ItemCtrl_StartStopDownloadForce.Execute(item);
                }
            }
        }



        private RelayCommand<RALVORIA_FileDownloader_Download_Item> _command_OpenDirectory;

        public ICommand Command_OpenDirectory
        {
            get
            {
                return _command_OpenDirectory ?? (_command_OpenDirectory = new RelayCommand<RALVORIA_FileDownloader_Download_Item>(
                    Command_OpenDirectory_Execute,
                    null
                    ));
            }
        }
        private void Command_OpenDirectory_Execute(RALVORIA_FileDownloader_Download_Item item)
        {
            try
            {
                // This takes the folder that holds the destination file; for example,
                // C:\Downloads\a.mp4 gives C:\Downloads. Shell execute with the open verb then
                // opens that folder with the shell's default handler.
                string directoryPath = Path.GetDirectoryName(item.FileDest);
                var startInfo = new ProcessStartInfo
                {
                    FileName = directoryPath,
                    UseShellExecute = true,
                    Verb = "open"
                };

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                // Any failure here, including a null item or path, is only logged to the console
                // and nothing is shown to the user.
                Console.WriteLine("Nie udało się otworzyć katalogu: " + ex.Message);
            }
        }



        private RelayCommand<RALVORIA_FileDownloader_Download_Item> _command_RemoveListAndFile;

        public ICommand Command_RemoveListAndFile
        {
            get
            {
                return _command_RemoveListAndFile ?? (_command_RemoveListAndFile = new RelayCommand<RALVORIA_FileDownloader_Download_Item>(
                    Command_RemoveListAndFile_Execute,
                    Command_RemoveListAndFile_CanExecute
                    ));
            }
        }
        private bool Command_RemoveListAndFile_CanExecute(RALVORIA_FileDownloader_Download_Item item)
        {
            if (item == null) return false;
            // The command is enabled only while the destination file exists, so it is disabled
            // before the file is created and after it is gone.
            return File.Exists(item.FileDest);
        }
        private void Command_RemoveListAndFile_Execute(RALVORIA_FileDownloader_Download_Item item)
        {
            // The localized text holds the two characters backslash and n as literal text, and
            // this Replace turns them into real line breaks. For example, "Remove\nfile" is shown
            // on two lines. The item title is inserted through the formatted string.
            MessageBoxResult result = System.Windows.MessageBox.Show(
                RALVORIA_LocalizationManager.GetFormattedString("Download_ItemCtrl_ConfirmRemove_ListDisk", item.Title).Replace("\\n", Environment.NewLine),
                RALVORIA_LocalizationManager.GetString("Download_ItemCtrl_ConfirmRemove_MessageBoxTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
                );

            if (result == MessageBoxResult.Yes)
            {
                // The file is deleted before the item leaves the list. If the host command is
                // unset or refuses the item, the file is gone but the row stays.
                item.RemoveFromDisk();

                if (Command_ItemCtrl_RemoveFromList != null)
                {
                    if (Command_ItemCtrl_RemoveFromList.CanExecute(item))
                    {
                        Command_ItemCtrl_RemoveFromList.Execute(item);
                    }
                }
            }
        }



        private RelayCommand<RALVORIA_FileDownloader_Download_Item> _command_RemoveList;

        public ICommand Command_RemoveList
        {
            get
            {
                return _command_RemoveList ?? (_command_RemoveList = new RelayCommand<RALVORIA_FileDownloader_Download_Item>(
                    Command_RemoveList_Execute,
                    null
                    ));
            }
        }
        /// <summary>
        /// This follows the same confirmation flow as the disk variant but uses a different message
        /// key, and it leaves the file on disk untouched.
        /// </summary>
        private void Command_RemoveList_Execute(RALVORIA_FileDownloader_Download_Item item)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show(
                RALVORIA_LocalizationManager.GetFormattedString("Download_ItemCtrl_ConfirmRemove_List", item.Title).Replace("\\n", Environment.NewLine),
                RALVORIA_LocalizationManager.GetString("Download_ItemCtrl_ConfirmRemove_MessageBoxTitle"),
                MessageBoxButton.YesNo, 
                MessageBoxImage.Question
                );

            if (result == MessageBoxResult.Yes)
            {
                if (Command_ItemCtrl_RemoveFromList != null)
                {
                    if (Command_ItemCtrl_RemoveFromList.CanExecute(item))
                    {
                        Command_ItemCtrl_RemoveFromList.Execute(item);
                    }
                }
            }
        }



        private RelayCommand<RALVORIA_FileDownloader_Download_Item> _command_OpenFile;

        public ICommand Command_OpenFile
        {
            get
            {
                return _command_OpenFile ?? (_command_OpenFile = new RelayCommand<RALVORIA_FileDownloader_Download_Item>(
                    Command_OpenFile_Execute,
                    Command_OpenFile_CanExecute
                    ));
            }
        }
        private bool Command_OpenFile_CanExecute(RALVORIA_FileDownloader_Download_Item item)
        {
            if (item == null) return false;
            // This checks the full Status rather than StatusSimplified, so only the exact
            // Downloaded state counts, and the file must also still exist on disk.
            if (item.Status != RALVORIA_FileDownloader_Download_Item.EStatus.Downloaded) return false;
            return File.Exists(item.FileDest);
        }
        private void Command_OpenFile_Execute(RALVORIA_FileDownloader_Download_Item item)
        {
            try
            {
                // The shell opens the file itself with whatever application is associated with its
                // extension.
                var startInfo = new ProcessStartInfo
                {
                    FileName = item.FileDest,
                    UseShellExecute = true,
                    Verb = "open"
                };

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Nie udało się otworzyć pliku: " + ex.Message);
            }
        }



        private RelayCommand<RALVORIA_FileDownloader_Download_Item> _command_OpenUrl;

        public ICommand Command_OpenUrl
        {
            get
            {
                return _command_OpenUrl ?? (_command_OpenUrl = new RelayCommand<RALVORIA_FileDownloader_Download_Item>(
                    Command_OpenUrl_Execute,
                    null
                    ));
            }
        }
        private void Command_OpenUrl_Execute(RALVORIA_FileDownloader_Download_Item item)
        {
            try
            {
                // The address comes from the item's video info. If that info is null, the
                // exception is raised inside the try and is only logged.
                var startInfo = new ProcessStartInfo
                {
                    FileName = item.YouTubeVideoInfo.VideoWebPageURL,
                    UseShellExecute = true,
                    Verb = "open"
                };

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Nie udało się otworzyć strony: " + ex.Message);
            }
        }
    }
}
