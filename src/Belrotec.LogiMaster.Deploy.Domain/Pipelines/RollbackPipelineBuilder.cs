/*
 * Builds the pipeline that rolls one component back to an earlier stamp, and declares the request
 * types for rollback and cleanup. Steps run as connect, preflight, stop, pointer switch, start,
 * health check and record write, with the service steps included only for service components. The
 * history command is passed as a final command. It reads the "FailedStep" and "FailedError"
 * entries that OnStepFailed writes into the shared context, plus the rollback-from version.
 */
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Common;
using Belrotec.LogiMaster.Deploy.Commands.Deploy;
using Belrotec.LogiMaster.Deploy.Commands.Versioning;
using Belrotec.LogiMaster.Deploy.Health;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Pointers;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.Versions;
using Volo.Abp.DependencyInjection;
using Belrotec.LogiMaster.Deploy.Localization;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

public sealed class RollbackRequest
{
    public required ComponentDefinition Component { get; init; }
    public required string TargetStamp { get; init; }
    /// <summary>
    /// Passed unchanged to PreflightRollbackCommand.
    /// </summary>
    public bool AllowFailedTarget { get; init; }
}

/// <summary>
/// CleanupPipelineBuilder hands KeepCount straight to CleanupVersionsCommand.
/// </summary>
public sealed class CleanupRequest
{
    /// <summary>
    /// Defaults to keeping 5 versions when the caller does not set it.
    /// </summary>
    public int KeepCount { get; init; } = 5;
}

public class RollbackPipelineBuilder(
    IServiceManagerResolver services,
    ICurrentPointerResolver pointers,
    IRemoteVersionStore versions,
    IHealthChecker health,
    DeployExceptionLocalizer messages) : IPipelineBuilder<RollbackRequest>, ITransientDependency
{
    /// <summary>回滚结束后的历史事件：记录回滚前的版本，失败时记录失败步骤与原因。</summary>
    private static HistoryEvent CreateHistory(RollbackRequest request, CommandContext ctx)
    {
        // Stamp is the rollback target, and Previous is null when no step set
        // VersionKeys.RollbackFrom.
        var history = new HistoryEvent
        {
            Component = request.Component.Name,
            Stamp = request.TargetStamp,
            Previous = ctx.Get<string>(VersionKeys.RollbackFrom)
        };
        // Success is judged only by the absence of "FailedStep", which OnStepFailed sets.
        history.Result = ctx.Get<string>("FailedStep") == null ? "success" : "failed";
        var failedStep = ctx.Get<string>("FailedStep");
        // A successful rollback is recorded as "manual". A failed one reads "failed at <step>:
        // <localized error>".
        history.Message = failedStep != null
            ? "failed at " + failedStep + ": " + ctx.Get<string>("FailedError")
            : "manual";
        return history;
    }

    private Task OnStepFailed(CommandContext ctx, System.Exception ex, string step)
    {
        // The key names must match those CreateHistory reads.
        ctx.Set("FailedStep", step);
        ctx.Set("FailedError", messages.Localize(ex));
        return Task.CompletedTask;
    }

    /// <summary>
    /// 回滚单个组件：预检目标版本 → 停服务 → 切指针 → 起服务 → 健康检查 → 改写两份部署记录；
    /// 非服务组件只切指针、写记录。收尾写一条 rollback 历史。
    /// </summary>
    public Pipeline Build(RollbackRequest request, CommandContext context)
    {
        // EntryDll is left null here; PreflightRollback fills it from the target's record.
        var component = new ComponentDeployment(request.Component, null, null);
        var steps = new List<IDeployCommand>
        {
            new ConnectAndProbeOsCommand(),
            new PreflightRollbackCommand(versions, pointers, component, request.TargetStamp, request.AllowFailedTarget),
        };
        // A non-service component has its pointer switched without any stop or start.
        if (component.IsService)
        {
            steps.Add(new StopServiceCommand(services, component));
        }

        steps.Add(new RollbackSwitchPointerCommand(pointers, component, request.TargetStamp));
        // For services, start runs only after the pointer switch, and the health check follows the
        // start.
        if (component.IsService)
        {
            steps.Add(new StartServiceCommand(services, component));
            steps.Add(new HealthCheckCommand(health, component));
        }

        // Records are rewritten only after the switch and, for services, after the health check.
        steps.Add(new WriteRollbackRecordsCommand(versions, component, request.TargetStamp));
        return new Pipeline("Rollback", steps,
            [new AppendHistoryCommand(versions, "rollback", ctx => CreateHistory(request, ctx))],
            OnStepFailed,
            messages.Localize);
    }
}
