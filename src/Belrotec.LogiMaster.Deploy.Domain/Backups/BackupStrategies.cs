/*
 * Defines the contract for producing backup scripts for each pairing of database kind and OS
 * family. It also defines a resolver that returns the strategy for one (kind, family) pair, and
 * the business exceptions backup flows raise, each tagged with a Deploy:Backup error code.
 * ToolCheckScript and BackupScript both return script text and run nothing themselves.
 */
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Backups;

/// <summary>
/// 生成「某一类数据库在某 OS 族上备份」的脚本：探测工具 + 输出转储文件。
/// 策略按 (库种类, OS 族) 注册。
/// </summary>
public interface IDatabaseBackupStrategy
{
    DatabaseKind Kind { get; }

    OsFamily Family { get; }

    /// <summary>
    /// Suffix of the dump file including the leading dot, e.g. .dump or .sql.gz, matching the
    /// format the strategy's script writes.
    /// </summary>
    string FileExtension { get; }

    /// <summary>探测所需转储工具是否在位（exit 0 = 存在），输出实际路径。</summary>
    string ToolCheckScript(CommandContext context);

    /// <summary>以数据库用户执行 dump 写入 <paramref name="outputPath"/>，exit 0 = 成功。</summary>
    string BackupScript(CommandContext context, DatabaseConnection connection, string outputPath);
}

public interface IDatabaseBackupStrategyResolver : ISingletonDependency
{
    /// <summary>
    /// Returns the strategy whose Kind and Family equal the given arguments.
    /// </summary>
    IDatabaseBackupStrategy Get(DatabaseKind kind, OsFamily family);
}

/// <summary>该 OS 族无可用的 dump 工具。</summary>
public class BackupToolNotFoundException : BusinessException
{
    public BackupToolNotFoundException(string tool) : base("Deploy:Backup:0001")
    {
        // The tool name is stored in the exception data under Tool, so it is available when the
        // error message is formatted.
        WithData("Tool", tool);
    }
}

/// <summary>服务器未配置数据库连接。</summary>
public class BackupNoDatabaseConfiguredException : BusinessException
{
    public BackupNoDatabaseConfiguredException() : base("Deploy:Backup:0004") { }
}

/// <summary>无法解析出数据库主机与账号。</summary>
public class BackupConnectionUnresolvedException : BusinessException
{
    public BackupConnectionUnresolvedException() : base("Deploy:Backup:0002") { }
}

/// <summary>dump 执行失败。</summary>
public class BackupDumpFailedException : BusinessException
{
    public BackupDumpFailedException(string detail) : base("Deploy:Backup:0003")
    {
        WithData("Detail", detail);
    }
}
