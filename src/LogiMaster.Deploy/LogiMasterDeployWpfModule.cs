using Belrotec.LogiMaster.Deploy;
using Volo.Abp.Modularity;

namespace LogiMaster.Deploy;

/// <summary>
/// The program's ABP module. Depending on the application and SSH modules brings in the whole
/// graph; this assembly's Loc, services, view models and windows register by their marker
/// interfaces.
/// </summary>
[DependsOn(
    typeof(LogiMasterDeployApplicationModule),
    typeof(LogiMasterDeploySshModule)
)]
public class LogiMasterDeployWpfModule : AbpModule
{
}
