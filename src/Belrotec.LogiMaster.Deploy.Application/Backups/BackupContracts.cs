/*
 * Contracts for database backups kept on a target server. GetListAsync returns BackupFileDto
 * entries, and each entry's RemotePath is the value that DownloadAsync and DeleteAsync take back.
 * CreateAsync and DownloadAsync stream CommandOutput through the optional progress sink and finish
 * with a BackupResultDto.
 */
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Backups;

/// <summary>服务器上的数据库备份：列出、立即备份、下载、删除。</summary>
public interface IBackupAppService
{
    Task<List<BackupFileDto>> GetListAsync(Guid projectId, Guid serverId, CancellationToken cancellationToken = default);
    Task<BackupResultDto> CreateAsync(Guid projectId, Guid serverId, BackupInput input, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// remotePath is expected to be a RemotePath from GetListAsync, not a local path; the result's
    /// LocalFile then names where the copy landed.
    /// </summary>
    Task<BackupResultDto> DownloadAsync(Guid projectId, Guid serverId, string remotePath, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>Only files under the server's backups directory.</summary>
    Task DeleteAsync(Guid projectId, Guid serverId, string remotePath, CancellationToken cancellationToken = default);
}

public class BackupFileDto
{
    public string Name { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTimeOffset LastWrite { get; set; }
}

public class BackupInput
{
    /// <summary>Also copy the new backup to the local backups folder.</summary>
    public bool Download { get; set; }
}

/// <summary>Several files are joined with ", ".</summary>
public class BackupResultDto
{
    public bool IsSuccess { get; set; }
    public string? RemoteFile { get; set; }
    public string? LocalFile { get; set; }
    public long? SizeBytes { get; set; }
    public string? FailedStep { get; set; }
    public string? Error { get; set; }
    public double DurationSeconds { get; set; }
}
