/*
 * Saves the server editor only after the view model's connection check passes, and offers a file
 * picker for the SSH private key. OnSaveServer calls the shared OnSave only when
 * ValidateConnection returns true. The picker writes the chosen file straight back to the view
 * model's PrivateKeyPath.
 */
using System.Windows;
using Belrotec.LogiMaster.Deploy.ViewModels;

namespace Belrotec.LogiMaster.Deploy.Views.Dialogs;

/// <summary>Code-behind shell for <c>ServerEditorWindow.xaml</c>, bound to <see cref="ServerEditorViewModel"/>; validates before saving and offers a browse-for-private-key helper.</summary>
public partial class ServerEditorWindow
{
    public ServerEditorWindow()
    {
        InitializeComponent();
    }

    private void OnSaveServer(object sender, RoutedEventArgs e)
    {
        // When the data context is not a ServerEditorViewModel, the check is skipped and the
        // dialog still saves.
        if (DataContext is ServerEditorViewModel vm && !vm.ValidateConnection())
        {
            return;
        }

        OnSave(sender, e);
    }

    private void OnBrowsePrivateKey(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ServerEditorViewModel vm)
        {
            return;
        }

        var sshFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        var initialDirectory = string.IsNullOrWhiteSpace(vm.PrivateKeyPath)
            ? null
            : Path.GetDirectoryName(vm.PrivateKeyPath);

        // The dialog opens in the current key's folder if that folder exists, otherwise in the
        // profile's .ssh folder, otherwise with an empty string.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = vm.L["Server.PrivateKeyDialogTitle"],
            Filter = vm.L["Server.PrivateKeyFilter"],
            CheckFileExists = true,
            InitialDirectory = initialDirectory is not null && Directory.Exists(initialDirectory)
                ? initialDirectory
                : (Directory.Exists(sshFolder) ? sshFolder : string.Empty),
        };

        // Owner the dialog so OpenFileDialog anchors to the modal dialog's HWND, not MainWindow.
        if (dialog.ShowDialog(this) == true)
        {
            vm.PrivateKeyPath = dialog.FileName;
        }
    }
}
