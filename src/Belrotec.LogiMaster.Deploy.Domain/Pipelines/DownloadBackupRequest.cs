/*
 * Download-only request naming the server-side backup file to fetch.
 */
namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>App 定义的下载请求 body。</summary>
public sealed class DownloadBackupRequest
{
    public required string RemoteFile { get; init; }
}
