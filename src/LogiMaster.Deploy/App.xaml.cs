using System.Windows;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.Views;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace LogiMaster.Deploy;

/// <summary>
/// Starts the ABP application, shows the main window from the container, runs the silent update
/// check once the window is up, and shuts ABP down on exit.
/// </summary>
public partial class App
{
    private IAbpApplicationWithInternalServiceProvider? _abpApplication;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // ABP reads this from the environment when it builds its configuration: no start-up telemetry.
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        _abpApplication = await AbpApplicationFactory.CreateAsync<LogiMasterDeployWpfModule>();
        await _abpApplication.InitializeAsync();
        var services = _abpApplication.ServiceProvider;

        // Set before any view's XAML loads, or {loc:Localize} would show raw keys.
        Loc.Current = services.GetRequiredService<Loc>();

        var window = services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();

        await services.GetRequiredService<UpdateService>().CheckAndPromptAsync(silentIfNone: true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Synchronous: the process ends right after OnExit returns.
        _abpApplication?.Shutdown();
        _abpApplication?.Dispose();
        base.OnExit(e);
    }
}
