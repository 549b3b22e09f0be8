/*
 * Versions tab code-behind whose constructor only loads its XAML content.
 */
namespace Belrotec.LogiMaster.Deploy.Views;

/// <summary>Code-behind shell for <c>VersionsTabView.xaml</c>.</summary>
public partial class VersionsTabView
{
    public VersionsTabView()
    {
        InitializeComponent();
    }
}
