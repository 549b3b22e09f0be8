/*
 * Server logs tab code-behind whose constructor only loads the XAML markup.
 */
namespace Belrotec.LogiMaster.Deploy.Views;

/// <summary>Code-behind shell for <c>ServerLogsTabView.xaml</c>.</summary>
public partial class ServerLogsTabView
{
    public ServerLogsTabView()
    {
        InitializeComponent();
    }
}
