namespace Belrotec.LogiMaster.Deploy.Views.Dialogs;

/// <summary>Code-behind shell for <c>NewProjectWindow.xaml</c>, the dialog for creating a new project.</summary>
public partial class NewProjectWindow
{
    public NewProjectWindow()
    {
        // Builds the controls declared in NewProjectWindow.xaml; must run before they are used.
        InitializeComponent();
    }
}
