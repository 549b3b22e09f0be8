using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Platforms;

/// <summary>
/// 按 OS 族取平台原语。
/// </summary>
public interface IPlatformResolver : ISingletonDependency
{
    /// <summary>
    /// Platforms are keyed by OS family alone, so all servers of one family share one script
    /// dialect.
    /// </summary>
    IPlatform Get(OsFamily family);
}
