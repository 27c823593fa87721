// Stand-ins for FolderBrowserDialog.InitialDirectory and UseDescriptionForTitle of .NET Core's
// Windows Forms, which net48 and Mono lack. The start folder is the dialog's SelectedPath; Mono's
// dialog always shows the description, so the title flag has nothing to switch.
namespace System.Windows.Forms;

internal static class FolderBrowserDialogMembers
{
    extension(FolderBrowserDialog dialog)
    {
        public string InitialDirectory
        {
            get => dialog.SelectedPath;
            set => dialog.SelectedPath = value;
        }

        public bool UseDescriptionForTitle
        {
            get => true;
            set { }
        }
    }
}
