// Stand-in for Microsoft.WindowsAPICodePack.Dialogs, which NuGet doesn't serve here: only the
// members DrariRex calls, handing the work on to WPF's own Microsoft.Win32 dialogs.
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

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                OpenFolderDialog folderDialog = new OpenFolderDialog { InitialDirectory = InitialDirectory ?? "" };
                if (folderDialog.ShowDialog() != true)
                {
                    return CommonFileDialogResult.Cancel;
                }
                FileName = folderDialog.FolderName;
                return CommonFileDialogResult.Ok;
            }
            OpenFileDialog fileDialog = new OpenFileDialog { InitialDirectory = InitialDirectory ?? "" };
            if (fileDialog.ShowDialog() != true)
            {
                return CommonFileDialogResult.Cancel;
            }
            FileName = fileDialog.FileName;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
        }
    }
}
