/*
 * Services tab code-behind whose constructor only loads its XAML content.
 */
namespace Belrotec.LogiMaster.Deploy.Views;

/// <summary>Code-behind shell for <c>ServicesTabView.xaml</c>.</summary>
public partial class ServicesTabView
{
    public ServicesTabView()
    {
        InitializeComponent();
    }
}
