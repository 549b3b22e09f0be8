/*
 * Lets the user pick publish .zip or .dll files, either by dragging them onto the tab or through a
 * multi-select file dialog, and passes the chosen paths to the bound view model's AnalyzeAsync.
 * OnDragOver and OnDrop apply the same IsAcceptable filter, so a drop goes through only when every
 * path in it matches.
 */
using System.Windows;
using System.Windows.Input;
using Belrotec.LogiMaster.Deploy.ViewModels;

namespace Belrotec.LogiMaster.Deploy.Views;

/// <summary>
/// Code-behind shell for <c>DeployTabView.xaml</c>. Handles drag-drop and opening the file dialog,
/// then delegates to the ViewModel's <see cref="DeployTabViewModel.AnalyzeAsync"/>.
/// </summary>
public partial class DeployTabView
{
    public DeployTabView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The suffix test ignores case, so "App.ZIP" passes while "app.zip.txt" fails.
    /// </summary>
    private static bool IsAcceptable(string path) =>
        path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // A single unacceptable file in a multi-file drag shows the no-drop cursor for the whole
        // set.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0 && paths.All(IsAcceptable))
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }

        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0 || !paths.All(IsAcceptable))
        {
            return;
        }

        if (DataContext is DeployTabViewModel vm)
        {
            await vm.AnalyzeAsync(paths);
        }
    }

    private async void OnBrowse(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not DeployTabViewModel vm)
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = "Publish zip / dll|*.zip;*.dll|All files|*.*",
        };
        // Unlike drag-drop, the paths from the dialog are not run through IsAcceptable, and the
        // All files filter lets any extension through.
        if (dialog.ShowDialog() == true)
        {
            await vm.AnalyzeAsync(dialog.FileNames);
        }
    }
}
