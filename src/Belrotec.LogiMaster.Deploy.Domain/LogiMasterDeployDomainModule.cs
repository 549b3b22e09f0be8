using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// The domain: projects, channels' contracts, commands and pipelines, probes, installers and the
/// stores. Binds <see cref="DeployOptions"/> from the configuration section <c>Deploy</c>.
/// </summary>
[DependsOn(typeof(LogiMasterDeployDomainSharedModule))]
public class LogiMasterDeployDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<DeployOptions>(context.Services.GetConfiguration().GetSection("Deploy"));
    }
}
