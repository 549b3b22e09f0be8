// Stand-in for the Volo.Abp.Ddd.Application, Volo.Abp.Ddd.Domain and Volo.Abp.Guids packages (not
// served by the registry): application and domain service bases, and the GUID generator.
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Application
{
    /// <summary>
    /// Volo.Abp.Core does no property injection, so after every module has registered its
    /// services this module makes each application service's registration set
    /// <see cref="Services.ApplicationService.LazyServiceProvider"/> on the new instance.
    /// </summary>
    public class AbpDddApplicationModule : AbpModule
    {
        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            for (var i = 0; i < services.Count; i++)
            {
                var descriptor = services[i];
                if (descriptor.IsKeyedService
                    || descriptor.ImplementationType is not { } type
                    || !typeof(Services.ApplicationService).IsAssignableFrom(type))
                {
                    continue;
                }

                services[i] = ServiceDescriptor.Describe(descriptor.ServiceType, provider =>
                {
                    var service = (Services.ApplicationService)ActivatorUtilities.CreateInstance(provider, type);
                    service.LazyServiceProvider = provider.GetRequiredService<IAbpLazyServiceProvider>();
                    return service;
                }, descriptor.Lifetime);
            }
        }
    }
}

namespace Volo.Abp.Application.Services
{
    /// <summary>Base of application services: transient by convention, exposed as <c>IXAppService</c>.</summary>
    public abstract class ApplicationService : ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        public Type? LocalizationResource { get; set; }
    }
}

namespace Volo.Abp.Domain.Services
{
    /// <summary>Base of domain services: transient by convention.</summary>
    public abstract class DomainService : ITransientDependency;
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    /// <summary>Time-ordered GUIDs (version 7).</summary>
    public class SequentialGuidGenerator : IGuidGenerator, ITransientDependency
    {
        public Guid Create() => Guid.CreateVersion7();
    }
}
