/*
 * Prerequisite editor dialog code-behind whose constructor only loads the markup defined in XAML.
 */
namespace Belrotec.LogiMaster.Deploy.Views.Dialogs;

/// <summary>Code-behind shell for <c>PrerequisiteEditorWindow.xaml</c>.</summary>
public partial class PrerequisiteEditorWindow
{
    public PrerequisiteEditorWindow()
    {
        InitializeComponent();
    }
}
