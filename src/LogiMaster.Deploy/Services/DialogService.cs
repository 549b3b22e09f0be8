/*
 * Wraps modal message boxes and editor windows so each is parented to the application's main
 * window when one is available, with captions taken from localized strings.
 */
using System.Windows;
using Belrotec.LogiMaster.Deploy.Localization;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>
/// Shows dialogs owned by the app's main window; the view-model context is
/// attached to editor windows as DataContext.
/// </summary>
public class DialogService : ISingletonDependency
{
    private readonly Loc _loc;

    public DialogService(Loc loc)
    {
        _loc = loc;
    }

    public virtual bool Confirm(string message)
    {
        var owner = Application.Current?.MainWindow;
        // The main window becomes the owner only once it is loaded; before that, such as during
        // startup, the box is shown without an owner.
        var result = owner is { IsLoaded: true }
            ? MessageBox.Show(owner, message, _loc["Common.Confirm"], MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBox.Show(message, _loc["Common.Confirm"], MessageBoxButton.YesNo, MessageBoxImage.Question);
        return result == MessageBoxResult.Yes;
    }

    public virtual void Info(string message)
    {
        var owner = Application.Current?.MainWindow;
        if (owner is { IsLoaded: true })
            MessageBox.Show(owner, message, _loc["AppTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show(message, _loc["AppTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public virtual bool ShowEditor(Window window, object viewModel)
    {
        // The view model is assigned before ShowDialog so the window's bindings are in place when
        // it opens.
        window.DataContext = viewModel;
        window.Owner = Application.Current?.MainWindow;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Only a DialogResult of true counts as accepted; cancelling or closing the window without
        // setting it yields false.
        return window.ShowDialog() == true;
    }
}
