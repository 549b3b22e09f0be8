/*
 * Main shell window, built by the dependency container with its view model. The view model is
 * stored and also set as the window's data context. When the Loaded event fires, the window awaits
 * the view model's InitializeAsync.
 */
using System.Windows;
using LogiMaster.Deploy;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.ViewModels;
using Volo.Abp.DependencyInjection;
using Wpf.Ui.Controls;

namespace Belrotec.LogiMaster.Deploy.Views;

/// <summary>WPF UI-backed shell window, constructed via DI.</summary>
public partial class MainWindow : FluentWindow, ITransientDependency
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
    }
}
