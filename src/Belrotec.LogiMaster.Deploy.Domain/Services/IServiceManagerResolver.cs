/*
 * Returns the service manager for an OS family, or resolves it from a command context; singleton.
 */
using Belrotec.LogiMaster.Deploy.Commands;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>
/// 服务管理器的解析入口：按 OS 族或按命令上下文取。
/// </summary>
public interface IServiceManagerResolver : ISingletonDependency
{
    IServiceManager Get(OsFamily family);

    /// <summary>按命令上下文解析。</summary>
    IServiceManager Get(CommandContext context);
}
