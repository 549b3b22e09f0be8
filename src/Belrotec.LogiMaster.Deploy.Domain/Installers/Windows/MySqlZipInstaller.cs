using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Installers.Windows;

/// <summary>
/// MySQL Community 8.0 Windows zip: extract → write `my.ini` → `mysqld --initialize-insecure` → register + start the
/// service → set the root password. The `vc-redist-x64` helper is installed first.
///
/// `lower_case_table_names` must be decided at initialize time and never changed afterwards; it defaults to 1.
/// </summary>
[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class MySqlZipInstaller : IPrerequisiteInstaller, ITransientDependency
{
    public Prerequisite Prerequisite => Prerequisite.MySql;
    public OsFamily Family => OsFamily.Windows;

    /// <summary>
    /// Reuses the PostgreSQL installer's VC++ helper id, so both depend on the same catalog entry.
    /// </summary>
    public IReadOnlyList<string> HelperCatalogIds { get; } = new[] { PostgreSqlEdbInstaller.VcRedistCatalogId };

    public IReadOnlyList<IDeployCommand> BuildSteps(InstallRequest request, CommandContext context)
    {
        var port = int.Parse(request.Option("Port", "3306"));
        // Trailing slashes are trimmed so that joins like installDir + "/bin" stay single-slashed.
        // For example, "C:/mysql/" becomes "C:/mysql".
        var installDir = request.Option("InstallDir", "C:/mysql").TrimEnd('/');
        var dataDir = request.Option("DataDir", "D:/mysqldata").TrimEnd('/');
        // Backslashes and single quotes are doubled because the password is placed inside the
        // single-quoted SQL literals of SetRootPassword, where MySQL reads a backslash as an escape.
        // For example, a'b\c becomes a''b\\c.
        var password = request.Option("Password").Replace("\\", "\\\\").Replace("'", "''");
        // This value is written into my.ini on every run. InitializeData skips a data directory
        // that already exists, so a changed value reaches the config but not data that is already
        // initialized.
        var lctn = request.Option("LowerCaseTableNames", "1");
        // Lines end in CRLF. max_connections is fixed at 500 and is not an option.
        string MyIni()
        {
            return $"[mysqld]\r\nbasedir={installDir}\r\ndatadir={dataDir}\r\nport={port}\r\n" +
                   $"character-set-server=utf8mb4\r\ncollation-server=utf8mb4_unicode_ci\r\nlower_case_table_names={lctn}\r\nmax_connections=500\r\n" +
                   $"[client]\r\nport={port}\r\n";
        }

        // Built from the trimmed path, for example "C:/mysql/bin".
        var bin = installDir + "/bin";
        // The order matters. my.ini must exist before initialize reads it through --defaults-file,
        // and the service must be running before the root password is set. Extraction,
        // initialization and registration each skip when their result already exists. The password
        // step tries up to 10 times, 3 seconds apart, so it waits about 30 seconds at most.
        var list = new List<IDeployCommand>
        {
            new ScriptCommand("EnsureVcRedist",
                c => WinScript.EnsureVcRedist(c, c.Require<string>(InstallKeys.HelperRemote(PostgreSqlEdbInstaller.VcRedistCatalogId))),
                TimeSpan.FromMinutes(10)),
            new ScriptCommand("ExtractMySql",
                c => $"if (Test-Path -LiteralPath {WinScript.Q(c, bin + "/mysqld.exe")}) {{ Write-Output 'already extracted'; exit 0 }}; " +
                     $"$tmp = Join-Path $env:TEMP ('mysql-' + [guid]::NewGuid().ToString('N')); New-Item -ItemType Directory -Force -Path $tmp | Out-Null; " +
                     // Windows' bundled tar.exe extracts the zip into a temp folder; its single root folder becomes the install dir.
                     $"$tar = Join-Path $env:SystemRoot 'System32\\tar.exe'; & $tar -xf {WinScript.Q(c, c.Require<string>(InstallKeys.RemoteFile))} -C $tmp; if ($LASTEXITCODE -ne 0) {{ exit $LASTEXITCODE }}; " +
                     $"$root = Get-ChildItem -Path $tmp -Directory | Select-Object -First 1; New-Item -ItemType Directory -Force -Path {WinScript.Q(c, Path.GetDirectoryName(installDir.Replace('/', '\\')) ?? "C:\\")} | Out-Null; " +
                     $"Move-Item -Path $root.FullName -Destination {WinScript.Q(c, installDir)}; Remove-Item $tmp -Recurse -Force -ErrorAction SilentlyContinue",
                TimeSpan.FromMinutes(10)),
            new WriteRemoteTextCommand("WriteMyIni", installDir + "/my.ini", c => MyIni(), "644"),
            new ScriptCommand("InitializeData",
                c => "if (Test-Path -LiteralPath " + WinScript.Q(c, dataDir + "/mysql") + ") { Write-Output 'data dir already initialized'; exit 0 }; " +
                     WinScript.Native(c, bin + "/mysqld.exe",
                         "--defaults-file=" + WinScript.Q(c, installDir + "/my.ini") + " --initialize-insecure --console")
                     + $"; exit $LASTEXITCODE",
                TimeSpan.FromMinutes(10)),
            new ScriptCommand("RegisterService",
                c => $"if (-not (Get-Service -Name 'MySQL80' -ErrorAction SilentlyContinue)) {{ & {WinScript.Q(c, bin + "/mysqld.exe")} --install MySQL80 --defaults-file={WinScript.Q(c, installDir + "/my.ini")} | Out-String | Write-Output; if ($LASTEXITCODE -ne 0) {{ exit $LASTEXITCODE }} }}; " +
                     $"Set-Service -Name 'MySQL80' -StartupType Automatic; Start-Service -Name 'MySQL80'; Write-Output 'service started'"),
            new ScriptCommand("SetRootPassword",
                c =>
                {
                    // Root has no password yet after `--initialize-insecure`, so connect with `--skip-password`, retrying
                    // while the service is still coming up. If that never succeeds, check whether the password is already set.
                    // The SQL is a PowerShell single-quoted literal, so $ and ` stay as they are; powershell.exe hands it to
                    // mysql.exe in double quotes, so each double quote (and the backslashes before it) is escaped for
                    // mysql.exe's command-line parser. The check reads the password from MYSQL_PWD, off the command line.
                    var sql = $"ALTER USER 'root'@'localhost' IDENTIFIED BY '{password}'; CREATE USER IF NOT EXISTS 'root'@'%' IDENTIFIED BY '{password}'; GRANT ALL ON *.* TO 'root'@'%' WITH GRANT OPTION; FLUSH PRIVILEGES;";
                    return "$ok = $false; for ($i = 0; $i -lt 10 -and -not $ok; $i++) { Start-Sleep -Seconds 3; "
                         + WinScript.Native(c, bin + "/mysql.exe",
                             $"-uroot --skip-password --port={port} -e {c.Platform.Quote(Regex.Replace(sql, "(\\\\*)\"", "$1$1\\\""))}")
                         + "; if ($LASTEXITCODE -eq 0) { $ok = $true } }; if ($ok) { Write-Output 'root password set'; exit 0 }; "
                         + "$env:MYSQL_PWD = " + c.Platform.Quote(request.Option("Password")) + "; "
                         + WinScript.Native(c, bin + "/mysql.exe",
                             $"-uroot --port={port} -e \"SELECT 1\"")
                         + "; if ($LASTEXITCODE -eq 0) { Write-Output 'root password already set'; exit 0 } else { Write-Error 'cannot connect to MySQL to set the root password'; exit 1 }";
                }),
        };
        // The firewall rule is added last, after the service has been started.
        if (request.Flag("OpenFirewall", true))
        {
            list.Add(new OpenFirewallPortCommand(port, "MySQL"));
        }

        return list;
    }

    /// <summary>
    /// These defaults repeat the fallbacks in BuildSteps, so the two must change together.
    /// </summary>
    public IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } = new[]
    {
        new InstallOptionSpec("Password", "Install.Password", null, IsSecret: true),
        new InstallOptionSpec("Port", "Install.Port", "3306"),
        new InstallOptionSpec("InstallDir", "Install.InstallDir", "C:/mysql"),
        new InstallOptionSpec("DataDir", "Install.DataDir", "D:/mysqldata"),
        new InstallOptionSpec("LowerCaseTableNames", "Install.LowerCaseTableNames", "1"),
        new InstallOptionSpec("OpenFirewall", "Install.OpenFirewall", "true", IsRequired: false),
    };
}
