/*
 * Registers this assembly's embedded files in ABP's virtual file system so the JSON under
 * /Localization/Deploy can be read. It adds DeployResource with zh-Hans as its default culture and
 * makes it the default resource. It also maps the Deploy error code prefix to that resource for
 * exception localization.
 */
using Belrotec.LogiMaster.Deploy.Localization;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Localization;
using Volo.Abp.Localization.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.VirtualFileSystem;

namespace Belrotec.LogiMaster.Deploy;

[DependsOn(typeof(AbpLocalizationModule))]
[DependsOn(typeof(AbpExceptionHandlingModule))]
public class LogiMasterDeployDomainSharedModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpVirtualFileSystemOptions>(options =>
        {
            options.FileSets.AddEmbedded<LogiMasterDeployDomainSharedModule>();
        });

        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources
                .Add<DeployResource>("zh-Hans")
                .AddVirtualJson("/Localization/Deploy");

            options.DefaultResourceType = typeof(DeployResource);
        });

        Configure<AbpExceptionLocalizationOptions>(options =>
        {
            options.MapCodeNamespace("Deploy", typeof(DeployResource));
        });
    }
}
