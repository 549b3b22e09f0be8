/*
 * Backups tab code-behind whose constructor only loads its XAML-declared content.
 */
namespace Belrotec.LogiMaster.Deploy.Views;

/// <summary>Code-behind shell for <c>BackupsTabView.xaml</c>.</summary>
public partial class BackupsTabView
{
    public BackupsTabView()
    {
        InitializeComponent();
    }
}
