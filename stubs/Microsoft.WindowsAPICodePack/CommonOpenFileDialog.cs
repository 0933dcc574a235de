// Stand-in for Microsoft.WindowsAPICodePack.Dialogs, which NuGet doesn't serve here: only the
// members DrariRex calls, handing the work on to WPF's own Microsoft.Win32 folder dialog.
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public sealed class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }
        public string? InitialDirectory { get; set; }
        public string FileName { get; private set; } = "";

        /// <summary>
        /// Both callers set IsFolderPicker, so this only picks a folder.
        /// </summary>
        public CommonFileDialogResult ShowDialog()
        {
            OpenFolderDialog folderDialog = new OpenFolderDialog { InitialDirectory = InitialDirectory ?? "" };
            if (folderDialog.ShowDialog() != true)
            {
                return CommonFileDialogResult.Cancel;
            }
            FileName = folderDialog.FolderName;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
        }
    }
}
