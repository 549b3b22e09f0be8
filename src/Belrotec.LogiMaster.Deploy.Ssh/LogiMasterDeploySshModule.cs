using Belrotec.LogiMaster.Deploy.Channels;
using Volo.Abp.Modularity;

namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// SSH/SCP channel layer over SSH.NET for the remote leg. Its services are ABP singletons;
/// referencing this module from the host wires SSH support.
/// </summary>
[DependsOn(typeof(LogiMasterDeployDomainModule))]
public class LogiMasterDeploySshModule : AbpModule
{
}
