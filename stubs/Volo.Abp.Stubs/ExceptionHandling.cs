// Stand-in for the Volo.Abp.ExceptionHandling package (not served by the registry): the module and
// the map from error-code namespaces to localization resources.
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace Volo.Abp.ExceptionHandling
{
    [DependsOn(typeof(AbpLocalizationModule))]
    public class AbpExceptionHandlingModule : AbpModule;
}

namespace Volo.Abp.Localization.ExceptionHandling
{
    /// <summary>Maps the text before the first ':' of an error code to the resource that holds its message.</summary>
    public class AbpExceptionLocalizationOptions
    {
        public Dictionary<string, Type> ErrorCodeNamespaceMappings { get; } = new();

        public void MapCodeNamespace(string errorCodeNamespace, Type type)
            => ErrorCodeNamespaceMappings[errorCodeNamespace] = type;
    }
}
