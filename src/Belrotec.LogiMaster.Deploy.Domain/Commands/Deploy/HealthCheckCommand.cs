/*
 * Runs the health checker against one component and stores the result under a per-component
 * context key, failing the step with the checked URL and detail when the component is unhealthy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Health;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 探测组件的健康接口。<b>这一步失败会中止整轮部署</b>，并由
/// <see cref="RollbackCommand"/> 把所有组件退回上一版——这是原项目
/// "健康接口通不过 → 回滚" 那条经验的落点。
/// </summary>
public class HealthCheckCommand : DeployCommandBase
{
    private readonly IHealthChecker _checker;
    private readonly ComponentDeployment _component;

    public HealthCheckCommand(IHealthChecker checker, ComponentDeployment component)
    {
        _checker = checker;
        _component = component;
    }

    public override string Name => "HealthCheck:" + _component.Name;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // The timeout is never below five seconds: a setting of 0 or 3 becomes 5, while 30 stays
        // 30.
        var timeout = TimeSpan.FromSeconds(Math.Max(5,
            context.Project.Settings.HealthTimeoutSeconds));

        var result = await _checker.CheckAsync(
            context, _component.Definition, timeout, progress, cancellationToken);
        // Stored before the health test, so the result stays readable in the context even when the
        // step then throws.
        context.Set(DeployContextKeys.HealthPrefix + _component.Name, result);

        if (!result.IsHealthy)
        {
            throw new ServiceHealthCheckFailedException(result.Url, result.Detail);
        }
    }
}
