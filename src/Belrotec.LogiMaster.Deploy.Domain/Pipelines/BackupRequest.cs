/*
 * Backup request options; Download adds a step that pulls the backups back locally.
 */
namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>App 定义的备份请求 body。</summary>
public sealed class BackupRequest
{
    public bool Download { get; init; }
}
