/*
 * Lists log files on a deployment server and packs a chosen date range of them into a local
 * archive. Each call resolves project and server, then does all remote work inside one connected
 * channel from WithChannelAsync. A download lists the server's files again and filters them by
 * date before packing, so the range is checked against what is on the server at that moment.
 * Results are copied into DTOs.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;

namespace Belrotec.LogiMaster.Deploy.ServerLogs;

/// <summary>
/// 服务器日志应用服务：列出服务器上的日志文件，以及按日期范围打包下载。
/// </summary>
public class ServerLogAppService : DeployAppServiceBase, IServerLogAppService
{
    /// <summary>
    /// _manager lists and packs remote log files; _paths supplies the local directory the package
    /// is written to.
    /// </summary>
    private readonly ServerLogManager _manager;
    private readonly LocalPaths _paths;

    public ServerLogAppService(ServerLogManager manager, LocalPaths paths)
    {
        _manager = manager;
        _paths = paths;
    }

    /// <inheritdoc />
    public virtual async Task<List<ServerLogFileDto>> GetListAsync(
        Guid projectId,
        Guid serverId,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);
        return await WithChannelAsync(project, server, async context =>
        {
            var files = await _manager.ListAsync(context, cancellationToken);
            return files.Select(ToDto).ToList();
        }, cancellationToken);
    }

    /// <inheritdoc />
    public virtual async Task<ServerLogPackageDto> DownloadAsync(
        Guid projectId,
        Guid serverId,
        DownloadServerLogsInput input,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);
        // Time of day is dropped and a reversed range is swapped. From the 15th and To the 10th
        // becomes 10th..15th. Both ends are inclusive in the filter below.
        var (from, to) = input.From.Date <= input.To.Date
            ? (input.From.Date, input.To.Date)
            : (input.To.Date, input.From.Date);
        return await WithChannelAsync(project, server, async context =>
        {
            var files = await _manager.ListAsync(context, cancellationToken);
            var selected = files.Where(f => f.Date >= from && f.Date <= to).ToList();
            // An empty selection stops here, before any packing, and reports the range as
            // yyyy-MM-dd strings.
            if (selected.Count == 0)
                throw new ServerLogNotFoundInRangeException(from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"));

            // The package lands in this project's server-logs directory, named from project code,
            // server name and the normalized range.
            var package = await _manager.PackAsync(
                context,
                selected,
                _paths.ProjectServerLogsDirectory(project.Code),
                ServerLogManager.PackageName(project.Code, server.Name, from, to),
                progress ?? new Progress<CommandOutput>(),
                cancellationToken);

            return new ServerLogPackageDto
            {
                LocalFile = package.LocalFile,
                FileCount = package.FileCount,
                SizeBytes = package.SizeBytes,
                PackageSizeBytes = package.PackageSizeBytes
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Field-for-field copy of a listed log file into its DTO.
    /// </summary>
    protected virtual ServerLogFileDto ToDto(ServerLogFile file) => new()
    {
        Component = file.Component,
        Version = file.Version,
        Name = file.Name,
        RemotePath = file.RemotePath,
        SizeBytes = file.SizeBytes,
        LastWrite = file.LastWrite,
        Date = file.Date
    };
}
