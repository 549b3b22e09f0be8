/*
 * Builds the PowerShell or shell text that locates a dump tool and dumps one database, with one
 * class per PostgreSQL/MySQL and Windows/Linux pairing, each exposed as IDatabaseBackupStrategy.
 * The Windows classes put a search snippet first that sets $pg or $dump, and their check then
 * either prints the found path or prints MISSING and exits with code 2. The Linux classes leave
 * tool discovery to BackupScriptHelpers, passing the same container name, image pattern and globs
 * to the check and to the backup. They also supply docker, native and, for PostgreSQL, kubectl
 * command variants for the helper-generated script to choose between. Connection values are quoted
 * with PsQuote or ShQuote before they are embedded.
 */
using System;
using System.Linq;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Backups;

/// <summary>
/// Windows PostgreSQL dump工具。pg_dump 随服务端一起安装，自定义格式（-Fc）可直接用 pg_restore 还原。
/// 工具路径推导：ProgramFiles\PostgreSQL\*\bin\pg_dump.exe，回落读 postgresql 服务的可执行路径。
/// </summary>
[ExposeServices(typeof(IDatabaseBackupStrategy), IncludeSelf = true)]
public class PostgreSqlWindowsBackup : IDatabaseBackupStrategy, ITransientDependency
{
    public DatabaseKind Kind => DatabaseKind.PostgreSql;
    public OsFamily Family => OsFamily.Windows;
    public string FileExtension => ".dump";

    /// <summary>定位 pg_dump.exe，结果存入 $pg（找不到时为空）。</summary>
    public static string FindPgDump =>
        "$pg = Get-ChildItem \"$env:ProgramFiles\\PostgreSQL\\*\\bin\\pg_dump.exe\" -ErrorAction SilentlyContinue | Sort-Object FullName -Descending | Select-Object -First 1; "
        + "if (-not $pg) { $svc = Get-CimInstance Win32_Service -Filter \"Name LIKE 'postgresql%'\" | Select-Object -First 1; "
        + "if ($svc -and $svc.PathName -match '^\"?([^\"]+)\\\\bin\\\\pg_ctl') { $pg = Get-Item (Join-Path $Matches[1] 'bin\\pg_dump.exe') -ErrorAction SilentlyContinue } }; ";

    /// <summary>
    /// FindPgDump first globs every version folder under Program Files, sorts the matches as text
    /// in descending order and keeps the first, so with 15 and 16 installed the 16 path wins. If
    /// nothing matches, it reads the first service named postgresql* and keeps the directory in
    /// front of \bin\pg_ctl in its PathName. For example, "C:\Program
    /// Files\PostgreSQL\16\bin\pg_ctl.exe" runservice yields C:\Program
    /// Files\PostgreSQL\16\bin\pg_dump.exe, which is kept only if the file exists.
    /// </summary>
    public string ToolCheckScript(CommandContext context) =>
        FindPgDump + "if ($pg) { Write-Output $pg.FullName } else { Write-Output 'MISSING'; exit 2 }";

    /// <summary>
    /// The password reaches pg_dump through the PGPASSWORD environment variable rather than its
    /// arguments, and a null password becomes an empty string. Forward slashes in outputPath are
    /// turned into backslashes, and the script ends with pg_dump's own exit code, so exit 2 here
    /// can also mean the tool was not found.
    /// </summary>
    public string BackupScript(CommandContext context, DatabaseConnection c, string outputPath) =>
        FindPgDump
        + "if (-not $pg) { Write-Error 'pg_dump not found'; exit 2 }; "
        + $"$env:PGPASSWORD = {BackupScriptHelpers.PsQuote(c.Password ?? string.Empty)}; "
        + $"& $pg.FullName -h {BackupScriptHelpers.PsQuote(c.Host)} -p {c.Port} -U {BackupScriptHelpers.PsQuote(c.User)} -Fc -d {BackupScriptHelpers.PsQuote(c.Database)} -f {BackupScriptHelpers.PsQuote(outputPath.Replace('/', '\\'))}; exit $LASTEXITCODE";
}

/// <summary>
/// Linux PostgreSQL 转储：回环地址走本机容器（127.0.0.1:5432），
/// 其余按解析出的工具（docker / kubectl / 本机 pg_dump）执行，输出自定义格式（-Fc）。
/// </summary>
[ExposeServices(typeof(IDatabaseBackupStrategy), IncludeSelf = true)]
public class PostgreSqlLinuxBackup : IDatabaseBackupStrategy, ITransientDependency
{
    /// <summary>
    /// Alternation of image-name fragments handed to the helper for recognising a PostgreSQL
    /// container.
    /// </summary>
    private const string ImagePattern = "postgres|pgsql";
    /// <summary>
    /// Space-separated shell globs for pg_dump installed natively in versioned directories on the
    /// host.
    /// </summary>
    private const string Globs =
        "/usr/lib/postgresql/*/bin/pg_dump /usr/pgsql-*/bin/pg_dump "
        + "/usr/local/pgsql/bin/pg_dump /opt/pgsql*/bin/pg_dump /opt/postgresql*/bin/pg_dump";

    public DatabaseKind Kind => DatabaseKind.PostgreSql;
    public OsFamily Family => OsFamily.Linux;
    public string FileExtension => ".dump";

    /// <summary>
    /// It uses the same container name, pattern, globs and includeKube as BackupScript, so the check
    /// reports the tool the backup will actually pick.
    /// </summary>
    public string ToolCheckScript(CommandContext context) =>
        BackupScriptHelpers.LinuxToolCheck(context.Server.ContainerName(Prerequisite.PostgreSql), ImagePattern, "pg_dump", Globs, includeKube: true);

    public string BackupScript(CommandContext context, DatabaseConnection c, string outputPath)
    {
        static string Q(string s) => BackupScriptHelpers.ShQuote(s);
        // 回环地址在容器内一律用 127.0.0.1:5432
        var (host, port) = BackupScriptHelpers.IsLoopback(c.Host) ? ("127.0.0.1", 5432) : (c.Host, c.Port);

        var docker = $"docker exec -e PGPASSWORD={Q(c.Password ?? string.Empty)} \"${{tool#docker:}}\" pg_dump -h {Q(host)} -p {port} -U {Q(c.User)} -Fc -d {Q(c.Database)} > {Q(outputPath)}";
        // Kubernetes route: reads shell variables $ns, $pod and $c, which must be set before this
        // line runs. It sets the password with env inside the container, keeps the configured
        // port, maps the host through KubeHost and redirects the dump into outputPath on the
        // machine running kubectl.
        var kube   = $"kubectl exec -n \"$ns\" \"$pod\" -c \"$c\" -- env PGPASSWORD={Q(c.Password ?? string.Empty)} pg_dump -h {BackupScriptHelpers.KubeHost(c.Host)} -p {c.Port} -U {Q(c.User)} -Fc -d {Q(c.Database)} > {Q(outputPath)}";
        // Native route: runs the binary path held in $tool with the configured host and port
        // unchanged, and writes through -f instead of a redirect.
        var native = $"PGPASSWORD={Q(c.Password ?? string.Empty)} \"$tool\" -h {Q(c.Host)} -p {c.Port} -U {Q(c.User)} -Fc -d {Q(c.Database)} -f {Q(outputPath)}";

        // The variants read $tool and the kube variables, so the resolve text is placed ahead of
        // RunLinuxTool's dispatch among the three commands.
        return BackupScriptHelpers.ResolveLinuxTool(context.Server.ContainerName(Prerequisite.PostgreSql), ImagePattern, "pg_dump", Globs, includeKube: true)
               + BackupScriptHelpers.RunLinuxTool("pg_dump", docker, native, kube);
    }
}

/// <summary>
/// Windows MySQL/MariaDB dump工具。逻辑备份（--routines --triggers）用 mysqldump，
/// 比拷物理文件更安全（不要求服务下线、跨版本可恢复）。
/// 安装路径：读 MySQL 服务的可执行路径推导 bin 目录，回落 C:\mysql\bin。
/// </summary>
[ExposeServices(typeof(IDatabaseBackupStrategy), IncludeSelf = true)]
public class MySqlWindowsBackup : IDatabaseBackupStrategy, ITransientDependency
{
    public DatabaseKind Kind => DatabaseKind.MySql;
    public OsFamily Family => OsFamily.Windows;
    /// <summary>
    /// Plain SQL text without compression, unlike the Linux MySQL variant, which pipes through
    /// gzip.
    /// </summary>
    public string FileExtension => ".sql";

    /// <summary>定位 mysqldump.exe，路径存入 $dump。</summary>
    public static string FindMysqldump =>
        "$svc = Get-CimInstance Win32_Service -Filter \"Name LIKE 'MySQL%'\" | Select-Object -First 1; "
        + "$bin = if ($svc -and $svc.PathName -match '^\"?(.+)\\\\mysqld\\.exe') { $Matches[1] } else { 'C:\\mysql\\bin' }; "
        + "$dump = Join-Path $bin 'mysqldump.exe'; ";

    /// <summary>
    /// FindMysqldump reads the first service named MySQL* and takes everything before \mysqld.exe
    /// in its PathName as the bin directory; without such a service it falls back to C:\mysql\bin.
    /// For example, "C:\Program Files\MySQL\MySQL Server 8.0\bin\mysqld.exe" --defaults-file=...
    /// gives ...\MySQL Server 8.0\bin. Because $dump is always set to some path, whether the tool
    /// exists is decided by Test-Path.
    /// </summary>
    public string ToolCheckScript(CommandContext context) =>
        FindMysqldump + "if (Test-Path -LiteralPath $dump) { Write-Output $dump } else { Write-Output 'MISSING'; exit 2 }";

    public string BackupScript(CommandContext context, DatabaseConnection c, string outputPath)
    {
        var find = FindMysqldump;
        // Exits with 2 when the file is absent, the same code ToolCheckScript uses for MISSING.
        const string check = "if (-not (Test-Path -LiteralPath $dump)) { Write-Error 'mysqldump not found'; exit 2 }; ";
        // The password is joined to -p in a single quoted token because mysqldump only takes a
        // value that follows -p with no space.
        var call = $"& $dump -h {BackupScriptHelpers.PsQuote(c.Host)} -P {c.Port} -u {BackupScriptHelpers.PsQuote(c.User)} {BackupScriptHelpers.PsQuote("-p" + (c.Password ?? string.Empty))} ";
        // --single-transaction dumps InnoDB tables from one consistent snapshot without locking
        // them, --routines and --triggers add stored code, and --result-file lets mysqldump write
        // the file itself. The database name comes last as the positional argument.
        return string.Concat(
            find,
            check,
            call,
            $"--single-transaction --routines --triggers --result-file={BackupScriptHelpers.PsQuote(outputPath.Replace('/', '\\'))} {BackupScriptHelpers.PsQuote(c.Database)}; exit $LASTEXITCODE");
    }
}

/// <summary>
/// Linux MySQL 转储：回环地址走本机容器（127.0.0.1:3306），
/// 其余按解析出的工具（docker / 本机 mysqldump）执行，输出经 gzip 压缩。
/// </summary>
[ExposeServices(typeof(IDatabaseBackupStrategy), IncludeSelf = true)]
public class MySqlLinuxBackup : IDatabaseBackupStrategy, ITransientDependency
{
    /// <summary>
    /// Matches both MySQL and MariaDB container images.
    /// </summary>
    private const string ImagePattern = "mysql|mariadb";
    private const string Globs = "/usr/local/mysql/bin/mysqldump /opt/mysql*/bin/mysqldump";

    public DatabaseKind Kind => DatabaseKind.MySql;
    public OsFamily Family => OsFamily.Linux;
    /// <summary>
    /// The double extension reflects the gzip stage added to every command variant below.
    /// </summary>
    public string FileExtension => ".sql.gz";

    /// <summary>
    /// includeKube is false here and in BackupScript, so the check and the backup agree on which
    /// tools qualify.
    /// </summary>
    public string ToolCheckScript(CommandContext context) =>
        BackupScriptHelpers.LinuxToolCheck(context.Server.ContainerName(Prerequisite.MySql), ImagePattern, "mysqldump", Globs, includeKube: false);

    public string BackupScript(CommandContext context, DatabaseConnection c, string outputPath)
    {
        static string Q(string s) => BackupScriptHelpers.ShQuote(s);
        // Shared by both routes: -u is joined to the quoted user with no space, the password is
        // one quoted -p token, and the database name comes last.
        var commonArgs = $"-u{Q(c.User)} {Q("-p" + (c.Password ?? string.Empty))} --single-transaction --routines --triggers {Q(c.Database)}";
        // 回环地址在容器内一律用 127.0.0.1:3306
        var (host, port) = BackupScriptHelpers.IsLoopback(c.Host) ? ("127.0.0.1", 3306) : (c.Host, c.Port);

        var docker = $"docker exec \"${{tool#docker:}}\" mysqldump -h {Q(host)} -P {port} {commonArgs} | gzip > {Q(outputPath)}";
        // The native route keeps the configured host and port and runs the path held in $tool.
        var native = $"\"$tool\" -h {Q(c.Host)} -P {c.Port} {commonArgs} | gzip > {Q(outputPath)}";

        // Only the docker and native variants are passed, matching includeKube: false.
        return BackupScriptHelpers.ResolveLinuxTool(context.Server.ContainerName(Prerequisite.MySql), ImagePattern, "mysqldump", Globs, includeKube: false)
               + BackupScriptHelpers.RunLinuxTool("mysqldump", docker, native);
    }
}
