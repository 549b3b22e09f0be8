/*
 * Assembles the cleanup pipeline: connect and identify the OS, then delete versions beyond
 * request.KeepCount, with a history append passed as the closing step. OnStepFailed stores the
 * failing step and its localized error in the context. CreateHistory reads FailedStep back to
 * choose "failed" over "success".
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Versioning;
using Belrotec.LogiMaster.Deploy.Versions;
using Volo.Abp.DependencyInjection;
using Belrotec.LogiMaster.Deploy.Localization;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

public class CleanupPipelineBuilder(
    IRemoteVersionStore versions,
    DeployExceptionLocalizer messages) : IPipelineBuilder<CleanupRequest>, ITransientDependency
{
    private Task OnStepFailed(CommandContext ctx, System.Exception ex, string step)
    {
        ctx.Set("FailedStep", step);
        ctx.Set("FailedError", messages.Localize(ex));
        return Task.CompletedTask;
    }

    /// <summary>清理结束后的历史事件：消息为已删除版本的逗号分隔列表。</summary>
    private static HistoryEvent CreateHistory(CommandContext ctx)
    {
        return new HistoryEvent
        {
            Result = ctx.Get<string>("FailedStep") == null ? "success" : "failed",
            Message = string.Join(",", ctx.Get<List<string>>(VersionKeys.Deleted) ?? new List<string>())
        };
    }

    /// <summary>连接后按保留数清理旧版本与孤儿包，收尾写一条 cleanup 历史。</summary>
    public Pipeline Build(CleanupRequest request, CommandContext context)
        => new("Cleanup",
            [new Commands.Common.ConnectAndProbeOsCommand(), new CleanupVersionsCommand(versions, request.KeepCount)],
            [new Commands.Deploy.AppendHistoryCommand(versions, "cleanup", CreateHistory)],
            OnStepFailed,
            messages.Localize);
}
