using System.Windows;
using Wpf.Ui.Controls;

namespace Belrotec.LogiMaster.Deploy.Views.Dialogs;

/// <summary>
/// Shared base for modal editor dialogs (<see cref="ComponentEditorWindow"/>, <see cref="ServerEditorWindow"/>, etc.).
/// Save/Cancel handlers set <c>Window.DialogResult</c> the same way for every dialog, so they live here.
/// </summary>
public class EditorWindowBase : FluentWindow
{
    protected void OnSave(object sender, RoutedEventArgs e)
    {
        // DialogResult can only be set on a window opened with ShowDialog; otherwise it throws.
        DialogResult = true;
        Close();
    }

    protected void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
