using Volo.Abp.Modularity;

namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// The application contracts: app-service interfaces, DTOs and inputs shared by the UI and the
/// application services. They live beside their implementations; this module only carries the
/// dependency on the shared vocabulary.
/// </summary>
[DependsOn(typeof(LogiMasterDeployDomainSharedModule))]
public class LogiMasterDeployApplicationContractsModule : AbpModule
{
}
