using Belrotec.LogiMaster.Deploy.Logging;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Updates;
using Belrotec.LogiMaster.Deploy.Versions;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests.Domain;

public class RegistrationTests
{
    [Fact]
    public async Task The_domain_module_serves_each_store_and_checker_by_convention()
    {
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        using var application = await AbpApplicationFactory.CreateAsync<LogiMasterDeployDomainModule>();
        await application.InitializeAsync();
        var services = application.ServiceProvider;

        Assert.IsType<ProjectStore>(services.GetRequiredService<IProjectStore>());
        Assert.Same(services.GetRequiredService<IProjectStore>(), services.GetRequiredService<IProjectStore>());
        Assert.IsType<RunLogWriter>(services.GetRequiredService<IRunLogWriter>());
        Assert.IsType<RemoteVersionStore>(services.GetRequiredService<IRemoteVersionStore>());
        Assert.IsType<PackageDownloader>(services.GetRequiredService<IPackageDownloader>());
        Assert.IsType<UpdateChecker>(services.GetRequiredService<IUpdateChecker>());
    }
}
