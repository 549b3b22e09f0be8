/*
 * ABP module wiring the deploy application layer onto the DDD application, domain and contracts
 * modules.
 */
using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace Belrotec.LogiMaster.Deploy;

[DependsOn(
    typeof(AbpDddApplicationModule),
    typeof(LogiMasterDeployDomainModule),
    typeof(LogiMasterDeployApplicationContractsModule)
)]
public class LogiMasterDeployApplicationModule : AbpModule
{
}
