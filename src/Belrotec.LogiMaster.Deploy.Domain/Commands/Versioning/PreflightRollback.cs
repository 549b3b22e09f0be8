/*
 * Provides the rollback steps for one component, a version cleanup step that covers every
 * component, and the business exceptions these steps raise. Preflight checks the target stamp and
 * stores the target and current stamps in the context. The switch step keeps the previous stamp on
 * the shared ComponentDeployment before moving the pointer. The record step then reads that
 * PreviousStamp to mark the target Deployed and the old version Superseded, so the switch must run
 * before it.
 */
using Microsoft.Extensions.Logging;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Pointers;
using Belrotec.LogiMaster.Deploy.Versions;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Commands.Versioning;

public class PreflightRollbackCommand(
    IRemoteVersionStore versions,
    ICurrentPointerResolver pointers,
    ComponentDeployment component,
    string targetStamp,
    bool allowFailedTarget) : DeployCommandBase
{
    public override string Name => "PreflightRollback:" + component.Name;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // The version directory and its deploy record must both exist. If either is missing,
        // VersionNotFoundException is raised before anything changes.
        if (!await context.Channel.ExistsAsync(context.Layout.VersionDir(component.Name, targetStamp), cancellationToken))
        {
            throw new VersionNotFoundException(targetStamp);
        }

        var record = await versions.ReadDeployRecordAsync(context, component.Name, targetStamp, cancellationToken)
            ?? throw new VersionNotFoundException(targetStamp);
        // A target whose record is Failed is refused unless allowFailedTarget was passed in.
        if (record.Status == DeployStatus.Failed && !allowFailedTarget)
        {
            throw new VersionRollbackTargetFailedException(targetStamp);
        }

        // EntryDll is taken from the record only when the component does not already have one.
        component.EntryDll ??= record.EntryDll;
        var pointer = await pointers.Get(context.Platform.Family).ReadAsync(context, component.Name, cancellationToken);
        context.Set(VersionKeys.RollbackTarget, targetStamp);
        // With no current version, RollbackFrom is stored as an empty string, while the progress
        // line shows a placeholder instead.
        context.Set(VersionKeys.RollbackFrom, pointer.Current ?? string.Empty);
        progress.Report(CommandOutput.Info($"{component.Name}: {pointer.Current ?? "(无)"} → {targetStamp}（{record.EntryDll}）", Name));
    }
}

public class RollbackSwitchPointerCommand(ICurrentPointerResolver pointers, ComponentDeployment component, string targetStamp) : DeployCommandBase
{
    public override string Name => "SwitchPointer:" + component.Name;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var pointer = pointers.Get(context.Platform.Family);
        // The stamp read before switching is kept on the component so WriteRollbackRecordsCommand
        // can later supersede it. IsSwitched is set only after SwitchAsync returns, so it stays
        // false if the switch throws.
        component.PreviousStamp = (await pointer.ReadAsync(context, component.Name, cancellationToken)).Current;
        await pointer.SwitchAsync(context, component.Name, targetStamp, progress, cancellationToken);
        component.IsSwitched = true;
    }
}

public class WriteRollbackRecordsCommand(IRemoteVersionStore versions, ComponentDeployment component, string targetStamp) : DeployCommandBase
{
    public override string Name => "WriteRecords:" + component.Name;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var target = await versions.ReadDeployRecordAsync(context, component.Name, targetStamp, cancellationToken);
        // A missing target record is skipped without error. Otherwise its failure fields are
        // cleared and it links back to the version it replaced.
        if (target is not null)
        {
            target.Status = DeployStatus.Deployed;
            target.PreviousStamp = component.PreviousStamp;
            target.FailedStep = null;
            target.Error = null;
            target.Notes = $"rolled back to by {context.Operator} at {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}";
            await versions.WriteDeployRecordAsync(context, target, cancellationToken);
        }

        var previous = component.PreviousStamp;
        // Nothing is superseded when there was no previous version or when the target was already
        // current. In that second case the just-restored record would otherwise be marked
        // Superseded.
        if (previous is not null && previous != targetStamp)
        {
            var old = await versions.ReadDeployRecordAsync(context, component.Name, previous, cancellationToken);
            if (old is not null)
            {
                old.Status = DeployStatus.Superseded;
                await versions.WriteDeployRecordAsync(context, old, cancellationToken);
            }
        }
    }
}

public class CleanupVersionsCommand(IRemoteVersionStore versions, int keepCount) : DeployCommandBase
{
    public override string Name => "CleanupVersions";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var deleted = new List<string>();
        // This set holds the stamps whose packages must be kept, shared across all components:
        // every retained version plus every version whose directory could not be removed.
        var liveStamps = new HashSet<string>(StringComparer.Ordinal);

        foreach (var component in context.Project.OrderedComponents)
        {
            var all = await versions.ListVersionsAsync(context, component.Name, cancellationToken);
            var doomed = RetentionPolicy.SelectForDeletion(all, keepCount);
            foreach (var info in all.Where(v => !doomed.Contains(v)))
            {
                liveStamps.Add(info.Stamp);
            }

            foreach (var info in doomed)
            {
                var dir = context.Layout.VersionDir(component.Name, info.Stamp);
                // throwOnError is false, so one failed removal only becomes a warning and its
                // stamp stays live.
                var remove = await RunScriptAsync(context, context.Platform.RemoveDirectoryScript(dir), progress, cancellationToken, throwOnError: false);
                if (remove.IsSuccess)
                {
                    deleted.Add(component.Name + "/" + info.Stamp);
                    progress.Report(CommandOutput.Info("已删除 " + component.Name + "/" + info.Stamp, Name));
                }
                else
                {
                    liveStamps.Add(info.Stamp);
                    progress.Report(CommandOutput.Warning($"删除 {component.Name}/{info.Stamp} 失败：{remove.Stderr.Trim()}", Name));
                }
            }
        }

        // This is stored before the package pass and lists, as component/stamp, only the
        // directories actually removed.
        context.Set(VersionKeys.Deleted, deleted);
        var deletedPackages = new List<string>();
        foreach (var entry in await context.Channel.ListAsync(context.Layout.PackagesDir, cancellationToken))
        {
            if (entry.IsDirectory)
            {
                continue;
            }

            // A package counts as an orphan only when its name has at least 15 characters, that
            // 15-character prefix has a hyphen at index 8, and no live stamp of any component
            // starts with the prefix. Any other file is left alone.
            var stamp = entry.Name.Length >= 15 ? entry.Name[..15] : string.Empty;
            if (stamp.Length != 15 || stamp[8] != '-' || liveStamps.Any(s => s.StartsWith(stamp, StringComparison.Ordinal)))
            {
                continue;
            }

            try
            {
                // Delete errors are reported and the loop continues, so the final count covers
                // only successful deletions.
                await context.Channel.DeleteAsync(entry.FullPath, false, cancellationToken);
                deletedPackages.Add(entry.Name);
                progress.Report(CommandOutput.Info("已删除孤儿包 " + entry.Name, Name));
            }
            catch (Exception ex)
            {
                progress.Report(CommandOutput.Warning("删除 " + entry.Name + " 失败：" + ex.Message, Name));
            }
        }

        context.Set(VersionKeys.DeletedPackages, deletedPackages);
        progress.Report(CommandOutput.Info($"清理完成：删除 {deleted.Count} 个版本目录、{deletedPackages.Count} 个孤儿包", Name));
    }
}

/// <summary>错误码后缀段：0001 版本不存在。</summary>
public class VersionNotFoundException : BusinessException
{
    /// <summary>
    /// Logged at Warning level, with the stamp attached as exception data under the key Stamp.
    /// </summary>
    public VersionNotFoundException(string stamp)
        : base("Deploy:Version:0001", null, null, null, LogLevel.Warning)
    {
        WithData("Stamp", stamp);
    }
}

/// <summary>错误码后缀段：0004 回滚版本为迁移版本。</summary>
public class VersionMigratorRollbackException : BusinessException
{
    public VersionMigratorRollbackException(string component)
        : base("Deploy:Version:0004", null, null, null, LogLevel.Warning)
    {
        WithData("Component", component);
    }
}

/// <summary>错误码后缀段：0003 回滚目标为 failed 版本。</summary>
public class VersionRollbackTargetFailedException : BusinessException
{
    public VersionRollbackTargetFailedException(string stamp)
        : base("Deploy:Version:0003", null, null, null, LogLevel.Warning)
    {
        WithData("Stamp", stamp);
    }
}
