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
    public bool AllowFailedTarget { get; init; }
}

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
        var history = new HistoryEvent
        {
            Component = request.Component.Name,
            Stamp = request.TargetStamp,
            Previous = ctx.Get<string>("Rollback:From")
        };
        // Success is judged only by the absence of "FailedStep", which OnStepFailed sets.
        history.Result = ctx.Get<string>("FailedStep") == null ? "success" : "failed";
        var failedStep = ctx.Get<string>("FailedStep");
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
    public Pipeline Build(RollbackRequest request, CommandContext context) => throw new System.NotImplementedException(); // TEMPBUILD
}
