/*
 * Builds the backup pipeline (connect, back up each database, optionally download the files) and a
 * download-only pipeline for an existing backup file. Backup steps are expanded lazily by
 * DeferredCommand from the run-time context. The failure handler and the history factory share
 * state through the "FailedStep" and "FailedError" context keys.
 */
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
    /// Stores the failing step name and localized error under "FailedStep" and "FailedError".
    /// HistoryEvent derives Result and Message from exactly these keys, so renaming one side breaks
    /// the failure report.
    /// </summary>
    private Task OnFailure(CommandContext ctx, Exception ex, string step)
    {
        ctx.Set("FailedStep", step);
        ctx.Set("FailedError", _messages.Localize(ex));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passed as a factory rather than called here, so BackupSteps.For sees the context only when
    /// the DeferredCommand executes, after the connect step.
    /// </summary>
    private IReadOnlyList<IDeployCommand> Steps(CommandContext ctx) => BackupSteps.For(ctx, _strategies);

    // 历史事件：Stamp 记备份文件名，失败时附失败步骤与原因。
    private HistoryEvent HistoryEvent(CommandContext ctx)
    {
        // Example: files /srv/x/backups/a.bak and /srv/x/backups/b.bak give Stamp "a.bak,b.bak",
        // and a null or empty list leaves Stamp null. A set FailedStep yields Result "failed" and
        // Message "failed at {step}: {error}".
        var files = BackupSteps.Files(ctx);
        return new HistoryEvent
        {
            Stamp = files != null && files.Count > 0 ? string.Join(",", files.Select(System.IO.Path.GetFileName)) : null,
            Result = ctx.Get<string>("FailedStep") == null ? "success" : "failed",
            Message = ctx.Get<string>("FailedStep") is { } f
                ? $"failed at {f}: {ctx.Get<string>("FailedError")}"
                : string.Empty,
        };
    }

    /// <summary>
    /// 连接后逐库备份（步骤按 ctx 在执行时展开），要求时再拉回本机；收尾写一条 backup 历史。
    /// </summary>
    public Pipeline Build(BackupRequest request, CommandContext context)
    {
        var steps = new List<IDeployCommand>
        {
            new Commands.Common.ConnectAndProbeOsCommand(),
            new DeferredCommand("Backup", Steps),
        };
        if (request.Download)
        {
            steps.Add(new DownloadBackupCommand(_paths));
        }

        return new Pipeline("Backup", steps,
            [new Commands.Deploy.AppendHistoryCommand(_versions, "backup", HistoryEvent)],
            OnFailure,
            _messages.Localize);
    }

    /// <summary>把服务器上已有的一份备份拉回本机（只读，不写历史）。</summary>
    public Pipeline BuildDownload(DownloadBackupRequest request, CommandContext context)
        => new("DownloadBackup",
            [new Commands.Common.ConnectAndProbeOsCommand(), new DownloadBackupCommand(_paths, request.RemoteFile)],
            null,
            OnFailure,
            _messages.Localize);
}
