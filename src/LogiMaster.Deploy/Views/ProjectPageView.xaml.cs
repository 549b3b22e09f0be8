/*
 * Project page code-behind whose constructor only loads its XAML content.
 */
namespace Belrotec.LogiMaster.Deploy.Views;

/// <summary>Code-behind shell for <c>ProjectPageView.xaml</c>.</summary>
public partial class ProjectPageView
{
    public ProjectPageView()
    {
        InitializeComponent();
    }
}
