using Volo.Abp.DependencyInjection;
using Belrotec.LogiMaster.Deploy.Commands;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>Resolves the <see cref="IServiceManager"/> for an OS family and host kind.</summary>
public class ServiceManagerResolver : IServiceManagerResolver, ISingletonDependency
{
    private readonly Dictionary<(OsFamily Family, ServiceHostKind Host), IServiceManager> _managers;

    /// <summary>
    /// ToDictionary throws if two registered managers report the same (family, host) pair, so each
    /// pair must have exactly one manager.
    /// </summary>
    public ServiceManagerResolver(IEnumerable<IServiceManager> managers) =>
        _managers = managers.ToDictionary(
            m => (m.Family, m.Host));

    /// <summary>
    /// Shorthand that always resolves the native manager for the family, whatever host the server
    /// uses.
    /// </summary>
    public IServiceManager Get(OsFamily family) => Get(family, ServiceHostKind.Native);

    /// <summary>Resolve the manager for <paramref name="context"/>'s OS family and service host.</summary>
    public IServiceManager Get(CommandContext context)
    {
        // The server's effective host picks the manager, so the same OS family can map to a native
        // or a container manager.
        return Get(context.Platform.Family, context.Server.EffectiveServiceHost);
    }

    /// <summary>Resolve the manager registered for <paramref name="family"/> and <paramref name="host"/>;
    /// throws if none is registered.</summary>
    protected virtual IServiceManager Get(OsFamily family, ServiceHostKind host)
        => _managers.TryGetValue((family, host), out var manager)
            ? manager
            : throw new InvalidOperationException($"No IServiceManager for {family}/{host}");
}
