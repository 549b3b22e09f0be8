using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests.Support;

/// <summary>
/// Creates and initializes the ABP application of <see cref="DeployTestModule"/> for each test
/// (xunit makes a test class instance per test), resolves services from it as the view models get
/// them injected, and afterwards shuts it down and deletes its temporary folder.
/// </summary>
public abstract class DeployTestBase : IAsyncLifetime
{
    private IAbpApplicationWithInternalServiceProvider? _application;

    protected IServiceProvider Services => _application!.ServiceProvider;

    /// <summary>The local folders, all under a temporary <see cref="LocalPaths.BaseDirectory"/>.</summary>
    protected LocalPaths Paths => Get<LocalPaths>();

    /// <summary>An app service interface (e.g. IProjectAppService) or any other registered service.</summary>
    protected T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public virtual async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        _application = await AbpApplicationFactory.CreateAsync<DeployTestModule>();
        await _application.InitializeAsync();
    }

    public virtual async Task DisposeAsync()
    {
        if (_application is null)
        {
            return;
        }

        var root = Paths.BaseDirectory;
        await _application.ShutdownAsync();
        _application.Dispose();
        Directory.Delete(root, true);
    }
}
