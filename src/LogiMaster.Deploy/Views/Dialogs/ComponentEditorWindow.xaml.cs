using System.Windows.Controls;

namespace Belrotec.LogiMaster.Deploy.Views.Dialogs;

/// <summary>
/// Code-behind shell for <c>ComponentEditorWindow.xaml</c>. Save/Cancel buttons (declared in the XAML)
/// close the dialog with the matching <see cref="System.Windows.Window.DialogResult"/>.
/// </summary>
public partial class ComponentEditorWindow
{
    public ComponentEditorWindow()
    {
        // Loads the dialog from XAML; the Save and Cancel buttons set the result.
        InitializeComponent();
    }
}
