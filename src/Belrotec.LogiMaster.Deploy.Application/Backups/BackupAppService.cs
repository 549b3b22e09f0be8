/*
 * Lists, creates, downloads and deletes backup files on one deployment server. Every method first
 * loads the project and resolves the server inside it. Listing and deleting work directly on a
 * channel opened by WithChannelAsync, using the layout's BackupsDir. Creating and downloading run
 * a named pipeline built by BackupPipelineBuilder through RunOnServerAsync. Their results are then
 * read back from the CommandContext by ToResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Backup;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Backups;

/// <summary>
/// Backup app service — manual backup of the current deployment.
/// </summary>
public class BackupAppService : DeployAppServiceBase, IBackupAppService
{
    private readonly BackupPipelineBuilder _pipelineBuilder;

    public BackupAppService(BackupPipelineBuilder pipelineBuilder)
    {
        _pipelineBuilder = pipelineBuilder;
    }

    /// <summary>List backup files in the server's backups directory (by name, descending).</summary>
    public virtual async Task<List<BackupFileDto>> GetListAsync(
        Guid projectId,
        Guid serverId,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);

        return await WithChannelAsync(project, server, async ctx =>
        {
            // Directories are dropped. Files are ordered by Name descending, not by LastWrite.
            var entries = await ctx.Channel.ListAsync(ctx.Layout.BackupsDir, cancellationToken: cancellationToken);
            return entries
                .Where(e => !e.IsDirectory)
                .OrderByDescending(e => e.Name)
                .Select(e => new BackupFileDto
                {
                    Name = e.Name,
                    RemotePath = e.FullPath,
                    SizeBytes = e.Size,
                    LastWrite = e.LastWrite
                })
                .ToList();
        }, cancellationToken);
    }

    /// <summary>
    /// Back up the project's deployment now.
    /// </summary>
    public virtual async Task<BackupResultDto> CreateAsync(
        Guid projectId,
        Guid serverId,
        BackupInput input,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);

        // input.Download is only forwarded into the BackupRequest; the pipeline builder decides
        // what it does. The run log file returned as the third tuple element is discarded.
        var (context, result, _) = await RunOnServerAsync(
            project, server, "backup",
            ctx => _pipelineBuilder.Build(new BackupRequest { Download = input.Download }, ctx),
            progress, cancellationToken);

        return ToResult(context, result);
    }

    /// <summary>Download an existing backup file from the server.</summary>
    public virtual async Task<BackupResultDto> DownloadAsync(
        Guid projectId,
        Guid serverId,
        string remotePath,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);

        var (context, result, _) = await RunOnServerAsync(
            project, server, "download-backup",
            ctx => _pipelineBuilder.BuildDownload(new DownloadBackupRequest { RemoteFile = remotePath }, ctx),
            progress, cancellationToken);

        return ToResult(context, result);
    }

    /// <summary>Delete a backup file from the server.</summary>
    public virtual async Task DeleteAsync(
        Guid projectId,
        Guid serverId,
        string remotePath,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);

        await WithChannelAsync(project, server, async ctx =>
        {
            // Deletion is refused with ArgumentException unless the path passes IsUnderDirectory
            // against the server's BackupsDir.
            if (!IsUnderDirectory(remotePath, ctx.Layout.BackupsDir))
                throw new ArgumentException("Only files under the backups directory can be deleted", nameof(remotePath));
            await ctx.Channel.DeleteAsync(remotePath, false, cancellationToken);
            // The lambda's value is ignored by DeleteAsync; it exists only because
            // WithChannelAsync returns a result.
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Checks that path lies under dir in three stages: a case-insensitive prefix match, a
    /// separator boundary, and a ban on any ".." segment. With dir "/srv/backups", path
    /// "/srv/backupsX/a.zip" leaves rest "X/a.zip" and fails the boundary test.
    /// "/srv/backups/../etc" fails on the ".." segment. A path equal to dir leaves rest empty and
    /// returns true.
    /// </summary>
    private static bool IsUnderDirectory(string path, string dir)
    {
        if (!path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
            return false;
        var rest = path.Substring(dir.Length);
        // The boundary test is skipped when dir already ends in '/' or '\', because the prefix
        // itself then ends on a separator.
        if (rest.Length > 0 && !dir.EndsWith('/') && !dir.EndsWith('\\') && rest[0] != '/' && rest[0] != '\\')
            return false;
        return !rest.Split('/', '\\').Any(segment => segment == "..");
    }

    /// <summary>
    /// A null or empty file list gives null, and several files are joined with ", ". SizeBytes is
    /// set only when the "Backup:SizeBytes" item is a boxed long. The duration is rounded to one
    /// decimal, so 12.36 s becomes 12.4.
    /// </summary>
    private static BackupResultDto ToResult(CommandContext context, PipelineResult result) => new()
    {
        IsSuccess = result.IsSuccess,
        RemoteFile = BackupSteps.Files(context) is { Count: > 0 } remote ? string.Join(", ", remote) : null,
        LocalFile = BackupSteps.LocalFiles(context) is { Count: > 0 } local ? string.Join(", ", local) : null,
        SizeBytes = context.Items.TryGetValue("Backup:SizeBytes", out var size) && size is long l ? l : null,
        FailedStep = result.FailedStep,
        Error = result.ErrorMessage,
        DurationSeconds = Math.Round(result.Elapsed.TotalSeconds, 1)
    };
}
