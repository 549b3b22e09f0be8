using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Backups;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Backup;
using Belrotec.LogiMaster.Deploy.Versions;
using Belrotec.LogiMaster.Deploy.Localization;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>备份流水线。</summary>
public class BackupPipelineBuilder : IPipelineBuilder<BackupRequest>, ITransientDependency
{
    private readonly IDatabaseBackupStrategyResolver _strategies;
    private readonly IRemoteVersionStore _versions;
    private readonly LocalPaths _paths;
    private readonly DeployExceptionLocalizer _messages;

    public BackupPipelineBuilder(
        IDatabaseBackupStrategyResolver strategies,
        IRemoteVersionStore versions,
        LocalPaths paths,
        DeployExceptionLocalizer messages)
    {
        _strategies = strategies;
        _versions = versions;
        _paths = paths;
        _messages = messages;
    }

    /// <summary>
    /// Records the failing step and its localized message in the context; HistoryEvent reads these
    /// keys. It completes synchronously.
    /// </summary>
    private Task OnFailure(CommandContext ctx, Exception ex, string step)
    {
        ctx.Set("FailedStep", step);
        ctx.Set("FailedError", _messages.Localize(ex));
        return Task.CompletedTask;
    }

    private IReadOnlyList<IDeployCommand> Steps(CommandContext ctx) => BackupSteps.For(ctx, _strategies);

    // 历史事件：Stamp 记备份文件名，失败时附失败步骤与原因。
    private HistoryEvent HistoryEvent(CommandContext ctx)
    {
        // Files may be null or empty, and Stamp is then null. For example, "/x/a.bak" and
        // "/x/b.bak" give "a.bak,b.bak".
        var files = BackupSteps.Files(ctx);
        // The result is "failed" whenever a FailedStep value is present in the context.
        return new HistoryEvent
        {
            Stamp = files != null && files.Count > 0 ? string.Join(",", files.Select(System.IO.Path.GetFileName)) : null,
            Result = ctx.Get<string>("FailedStep") == null ? "success" : "failed",
            Message = ctx.Get<string>("FailedStep") is { } f
                ? $"failed at {f}: {ctx.Get<string>("FailedError")}"
                : string.Empty,
        };
    }
    public Pipeline Build(BackupRequest request, CommandContext context) => throw new System.NotImplementedException(); // TEMPBUILD
}
