/*
 * Contracts for collecting service logs from a server. GetListAsync lists log files by component
 * and version folder with a date per file. DownloadAsync packs the files in a day range into one
 * local file, streams CommandOutput, and reports how many files went in and how large they were
 * before and after packing.
 */
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.ServerLogs;

/// <summary>服务器日志：列出日志文件，按日期范围打包下载到本地。</summary>
public interface IServerLogAppService
{
    Task<List<ServerLogFileDto>> GetListAsync(Guid projectId, Guid serverId, CancellationToken cancellationToken = default);
    Task<ServerLogPackageDto> DownloadAsync(Guid projectId, Guid serverId, DownloadServerLogsInput input, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
}

public class ServerLogFileDto
{
    public string Component { get; set; } = string.Empty;
    /// <summary>Null for the component's service log folder.</summary>
    public string? Version { get; set; }
    public string Name { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTimeOffset LastWrite { get; set; }
    /// <summary>From the file name, else the write time.</summary>
    public DateTime Date { get; set; }
}

public class ServerLogPackageDto
{
    public string LocalFile { get; set; } = string.Empty;
    public int FileCount { get; set; }
    /// <summary>
    /// SizeBytes totals the collected log files and PackageSizeBytes is the size of the local
    /// package, so comparing the two shows the packing gain.
    /// </summary>
    public long SizeBytes { get; set; }
    public long PackageSizeBytes { get; set; }
}

/// <summary>Whole days, both inclusive; reversed bounds are swapped.</summary>
public class DownloadServerLogsInput
{
    /// <summary>
    /// For example, From 3 May 14:00 with To 1 May 09:00 is swapped and covers 1, 2 and 3 May in
    /// full.
    /// </summary>
    public DateTime From { get; set; }
    public DateTime To { get; set; }
}
