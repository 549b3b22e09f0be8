/*
 * Checks one component's health on the target server within the given timeout and returns a
 * HealthResult. Command output can optionally stream through progress, and the checker is
 * registered as transient.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Health;

/// <summary>
/// 组件健康检查，在目标服务器上执行。
/// </summary>
public interface IHealthChecker : ITransientDependency
{
    Task<HealthResult> CheckAsync(
        CommandContext context,
        ComponentDefinition component,
        TimeSpan timeout,
        IProgress<CommandOutput>? progress,
        CancellationToken cancellationToken);
}
