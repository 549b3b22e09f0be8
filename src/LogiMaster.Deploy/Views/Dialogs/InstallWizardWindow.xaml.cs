/*
 * Install wizard dialog code-behind whose constructor does nothing beyond loading the XAML.
 */
namespace Belrotec.LogiMaster.Deploy.Views.Dialogs;

/// <summary>Code-behind shell for <c>InstallWizardWindow.xaml</c>.</summary>
public partial class InstallWizardWindow
{
    public InstallWizardWindow()
    {
        InitializeComponent();
    }
}
