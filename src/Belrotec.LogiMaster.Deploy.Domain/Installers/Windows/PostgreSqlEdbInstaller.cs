using System;
using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Installers.Windows;

/// <summary>
/// EDB PostgreSQL 16 native installer, run unattended with explicit `--prefix`/`--datadir`/`--servicename`.
/// The VC++ x64 runtime is installed first as a helper, so the installer's own runtime installation is turned off.
/// Afterwards `pg_hba.conf`/`postgresql.conf` are patched to accept remote connections and the service is restarted.
/// </summary>
[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class PostgreSqlEdbInstaller : IPrerequisiteInstaller, ITransientDependency
{
    /// <summary>
    /// Also used by MySqlZipInstaller. Through InstallKeys.HelperRemote it names the helper's
    /// remote path key.
    /// </summary>
    public const string VcRedistCatalogId = "vc-redist-x64";

    public Prerequisite Prerequisite => Prerequisite.PostgreSql;
    public OsFamily Family => OsFamily.Windows;

    /// <summary>
    /// Must stay equal to the id that EnsureVcRedist reads below.
    /// </summary>
    public IReadOnlyList<string> HelperCatalogIds { get; } = new[] { VcRedistCatalogId };

    public IReadOnlyList<IDeployCommand> BuildSteps(InstallRequest request, CommandContext context)
    {
        // int.Parse throws on a non-numeric Port, so a bad value fails while steps are built,
        // before anything runs on the target.
        var port = int.Parse(request.Option("Port", "5432"));
        // Forward slashes are converted to backslashes only for the installer arguments. For
        // example, "C:/PostgreSQL/16" becomes "C:\PostgreSQL\16".
        var installDir = request.Option("InstallDir", @"C:/PostgreSQL/16");
        var dataDir = request.Option("DataDir", @"D:/pgdata");
        var password = request.Option("Password");
        var list = new List<IDeployCommand>
        {
            new ScriptCommand("EnsureVcRedist",
                c => WinScript.EnsureVcRedist(c, c.Require<string>(InstallKeys.HelperRemote(VcRedistCatalogId))),
                TimeSpan.FromMinutes(10)),
            new ScriptCommand("RunEdbInstaller",
                c =>
                {
                    // Pin USERDOMAIN to the domain part of the current identity before the installer reads it.
                    // Only exit code 0 counts as success, and package arguments are not used. The
                    // service name passed here is also the one restarted in
                    // AllowRemoteConnections.
                    return WinScript.FixUserDomainScript + WinScript.RunInstaller(c, c.Require<string>(InstallKeys.RemoteFile),
                        new[]
                        {
                            "--mode", "unattended", "--unattendedmodeui", "none",
                            "--superpassword", password,
                            "--serverport", port.ToString(),
                            "--servicename", "postgresql-x64-16",
                            "--prefix", installDir.Replace('/', '\\'),
                            "--datadir", dataDir.Replace('/', '\\'),
                            // The VC++ runtime is already installed by EnsureVcRedist above.
                            "--install_runtimes", "0",
                            "--enable-components", "server,commandlinetools",
                        },
                        new[] { 0 });
                },
                TimeSpan.FromMinutes(25)),
            new ScriptCommand("AllowRemoteConnections",
                c =>
                {
                    // Handles both an uncommented and a commented-out `listen_addresses` line; either way the value ends up `'*'`.
                    return $"$hba = Join-Path {WinScript.Q(c, dataDir)} 'pg_hba.conf'; " +
                           $"if (-not (Select-String -Path $hba -Pattern '0.0.0.0/0' -Quiet)) {{ Add-Content -Path $hba -Value 'host all all 0.0.0.0/0 scram-sha-256' }}; " +
                           $"$conf = Join-Path {WinScript.Q(c, dataDir)} 'postgresql.conf'; " +
                           $"(Get-Content $conf) -replace \"^#?listen_addresses\\s*=.*\", \"listen_addresses = '*'\" | Set-Content -Encoding ascii $conf; " +
                           $"Restart-Service -Name 'postgresql-x64-16'; Write-Output 'listen_addresses=* applied'";
                }),
        };
        // Opening the firewall defaults to on, and the rule is added after the server is
        // configured.
        if (request.Flag("OpenFirewall", true))
        {
            list.Add(new OpenFirewallPortCommand(port, "PostgreSQL"));
        }

        return list;
    }

    /// <summary>
    /// These defaults repeat the fallbacks in BuildSteps, so the two must change together.
    /// </summary>
    public IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } = new[]
    {
        new InstallOptionSpec("Password", "Install.Password", null, IsSecret: true),
        new InstallOptionSpec("Port", "Install.Port", "5432"),
        new InstallOptionSpec("InstallDir", "Install.InstallDir", @"C:/PostgreSQL/16"),
        new InstallOptionSpec("DataDir", "Install.DataDir", @"D:/pgdata"),
        new InstallOptionSpec("OpenFirewall", "Install.OpenFirewall", "true", IsRequired: false),
    };
}
