/*
 * Picks the docker image for a server's required .NET runtime from the Linux x64 DotnetRuntime
 * catalog entries that install as docker images. Resolve throws with the major.minor version when
 * nothing matches; TryResolve returns null instead.
 */
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>
/// 按服务要求的 .NET 版本挑选运行镜像。镜像随 dotnet-runtime 前置组件一起导入。
/// </summary>
public class DockerRuntimeImageResolver(IPackageCatalog catalog) : ITransientDependency
{
    public virtual string Resolve(ServerEntry server) =>
        TryResolve(server) ?? throw new ServiceRuntimeImageNotConfiguredException(RequiredVersion(server));

    public virtual string? TryResolve(ServerEntry server)
    {
        // The trailing dot stops 8.1 from matching 8.10.x: prefix "8.1." accepts "8.1.5" but not
        // "8.10.0". The first match in catalog order wins, and its first argument is the image
        // reference.
        var prefix = RequiredVersion(server) + ".";
        var entry = catalog.For(Prerequisite.DotnetRuntime, OsFamily.Linux, "x64")
            .Where(e => e.InstallKind == InstallKind.DockerImage && e.Args.Count > 0)
            .FirstOrDefault(e => e.Version.StartsWith(prefix, StringComparison.Ordinal));
        return entry?.Args[0];
    }

    public static string RequiredVersion(ServerEntry server)
    {
        var version = server.RequiredRuntimeVersion;
        return $"{version.Major}.{version.Minor}";
    }
}
