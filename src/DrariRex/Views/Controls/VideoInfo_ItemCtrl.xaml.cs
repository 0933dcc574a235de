/*
 * Displays one video's info and provides a single behaviour: a command, created on first access,
 * that opens the video's web page. The page address is passed to the shell, which opens it with
 * the default handler for URLs. Any exception, for example from a null item or a null address, is
 * caught and only written to the console.
 */
using DrariRex.Models;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Markup;

namespace DrariRex.Views.Controls
{
    public partial class VideoInfo_ItemCtrl : System.Windows.Controls.UserControl
    {
        public VideoInfo_ItemCtrl()
        {
            InitializeComponent();
        }

        private RelayCommand<RALVORIA_VideoInfo> _command_OpenUrl;

        public ICommand Command_OpenUrl
        {
            get
            {
                return _command_OpenUrl ?? (_command_OpenUrl = new RelayCommand<RALVORIA_VideoInfo>(
                    Command_OpenUrl_Execute,
                    null
                    ));
            }
        }
        private void Command_OpenUrl_Execute(RALVORIA_VideoInfo item)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = item.VideoWebPageURL,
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
