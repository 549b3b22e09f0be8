using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.Modularity;

namespace Belrotec.LogiMaster.Deploy.Tests.Support;

/// <summary>
/// What the UI module does for the application: the application and SSH modules. Local data
/// (projects, run logs, packages, backups, server logs) goes to a fresh temporary folder,
/// <see cref="LocalPaths.BaseDirectory"/>, which <see cref="DeployTestBase"/> deletes.
/// </summary>
[DependsOn(
    typeof(LogiMasterDeployApplicationModule),
    typeof(LogiMasterDeploySshModule))]
public class DeployTestModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.Replace(ServiceDescriptor.Singleton(
            new LocalPaths(Directory.CreateTempSubdirectory("lm-app-").FullName)));
    }
}
