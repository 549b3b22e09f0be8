/*
 * Per-project deploy options, defaulting to retention 5, 90-second health timeout, 30-minute
 * migrator timeout and backup before migrating.
 */
namespace Belrotec.LogiMaster.Deploy.Projects;

public class ProjectDeploySettings
{
    public int RetentionCount { get; set; } = 5;

    public int HealthTimeoutSeconds { get; set; } = 90;

    public int MigratorTimeoutMinutes { get; set; } = 30;

    /// <summary>迁移程序写操作前先转储数据库。</summary>
    public bool BackupBeforeMigrate { get; set; } = true;
}
