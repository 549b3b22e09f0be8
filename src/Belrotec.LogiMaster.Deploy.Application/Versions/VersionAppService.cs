/*
 * Lists deployed versions and history on one server, and runs rollback and cleanup pipelines
 * there. Reads go through WithChannelAsync and map version-store data to DTOs. When a version has
 * no record, the record-based fields are passed through as null. Rollback and cleanup go through
 * RunOnServerAsync, so each writes a run log. Their pipeline results are condensed into
 * VersionOperationResultDto, with the duration rounded to one decimal. Cleanup also returns the
 * names its pipeline left in the command context under the Cleanup keys.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Versions;

/// <summary>
/// 版本类操作应用服务：回滚、清理、读取部署历史。
/// </summary>
public class VersionAppService : DeployAppServiceBase, IVersionAppService
{
    /// <summary>
    /// _versions serves the read operations. The two builders turn a request and a context into the
    /// rollback or cleanup pipeline.
    /// </summary>
    private readonly IRemoteVersionStore _versions;
    private readonly RollbackPipelineBuilder _rollback;
    private readonly CleanupPipelineBuilder _cleanup;

    public VersionAppService(IRemoteVersionStore versions, RollbackPipelineBuilder rollback, CleanupPipelineBuilder cleanup)
    {
        _versions = versions;
        _rollback = rollback;
        _cleanup = cleanup;
    }

    /// <inheritdoc />
    public virtual async Task<List<ComponentVersionsDto>> GetListAsync(Guid projectId, Guid serverId, CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);
        return await WithChannelAsync(project, server, async ctx =>
        {
            var list = new List<ComponentVersionsDto>();
            foreach (var component in project.OrderedComponents)
            {
                // Versions are listed per component, one component at a time, over the one
                // channel.
                var versions = await _versions.ListVersionsAsync(ctx, component.Name, cancellationToken);
                list.Add(new ComponentVersionsDto
                {
                    ComponentId = component.Id,
                    Component = component.Name,
                    Kind = component.Kind,
                    Versions = versions.Select(v => new VersionDto
                    {
                        Stamp = v.Stamp,
                        Status = v.Record?.Status,
                        IsCurrent = v.IsCurrent,
                        IsPrevious = v.IsPrevious,
                        IsPatch = v.Record?.Patch is not null,
                        EntryDll = v.Record?.EntryDll,
                        DeployedBy = v.Record?.DeployedBy,
                        FinishedAtUtc = v.Record?.FinishedAtUtc,
                        DurationSeconds = v.Record?.DurationSeconds,
                        OriginalZip = v.Record?.Package?.OriginalZip,
                        SizeBytes = v.Record?.Package?.SizeBytes,
                        FailedStep = v.Record?.FailedStep,
                        Error = v.Record?.Error,
                        MigrationRan = v.Record?.Migration?.Ran ?? false,
                        BackupFile = v.Record?.BackupFile
                    }).ToList()
                });
            }
            return list;
        }, cancellationToken);
    }

    /// <inheritdoc />
    public virtual async Task<List<HistoryEventDto>> GetHistoryAsync(Guid projectId, Guid serverId, int take, CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);
        return await WithChannelAsync(project, server, async ctx =>
        {
            // A take below 1 is raised to 1 (0 or -5 both become 1). No upper bound is applied
            // here.
            var events = await _versions.ReadHistoryAsync(ctx, Math.Max(1, take), cancellationToken);
            return events.Select(e => new HistoryEventDto
            {
                Timestamp = e.Timestamp,
                Operation = e.Operation,
                Component = e.Component,
                Stamp = e.Stamp,
                Previous = e.Previous,
                Result = e.Result,
                Operator = e.Operator,
                Message = e.Message
            }).ToList();
        }, cancellationToken);
    }

    /// <inheritdoc />
    public virtual async Task<VersionOperationResultDto> RollbackAsync(
        Guid projectId,
        Guid serverId,
        RollbackInput input,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);
        var component = project.FindComponent(input.ComponentId) ?? throw new ProjectNoComponentException();
        // Database migrator components are refused outright, before any connection or run log is
        // created.
        if (component.Kind == ComponentKind.DbMigrator)
            throw new Commands.Versioning.VersionMigratorRollbackException(component.Name);
        // The run log is named "rollback-" followed by the component name. The pipeline is built
        // only once the context exists.
        var (_, result, _) = await RunOnServerAsync(project, server, "rollback-" + component.Name,
            ctx => _rollback.Build(
                new RollbackRequest
                {
                    Component = component,
                    TargetStamp = input.TargetStamp,
                    AllowFailedTarget = input.AllowFailedTarget
                },
                ctx),
            progress, cancellationToken);
        return new VersionOperationResultDto
        {
            IsSuccess = result.IsSuccess,
            FailedStep = result.FailedStep,
            Error = result.ErrorMessage,
            DurationSeconds = Math.Round(result.Elapsed.TotalSeconds, 1)
        };
    }

    /// <inheritdoc />
    public virtual async Task<VersionOperationResultDto> CleanupAsync(
        Guid projectId,
        Guid serverId,
        CleanupInput input,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);
        // A null KeepCount falls back to the project's RetentionCount. An explicit value,
        // including 0, is passed through unchanged.
        var keep = input.KeepCount ?? project.Settings.RetentionCount;
        var (ctx, result, _) = await RunOnServerAsync(project, server, "cleanup",
            c => _cleanup.Build(new CleanupRequest { KeepCount = keep }, c),
            progress, cancellationToken);
        // Values are read from the context after the pipeline finishes, and a missing key counts
        // as an empty list. Version entries come first, then package names prefixed with
        // "packages/", so "a.zip" appears as "packages/a.zip".
        var deleted = (ctx.Get<List<string>>("Cleanup:Deleted") ?? new List<string>())
            .Concat((ctx.Get<List<string>>("Cleanup:DeletedPackages") ?? new List<string>()).Select(p => "packages/" + p))
            .ToList();
        return new VersionOperationResultDto
        {
            IsSuccess = result.IsSuccess,
            FailedStep = result.FailedStep,
            Error = result.ErrorMessage,
            DurationSeconds = Math.Round(result.Elapsed.TotalSeconds, 1),
            Deleted = deleted
        };
    }
}
