using System;
using System.Collections.Generic;
using System.IO;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Installers.Windows;

/// <summary>
/// Redis Windows zip. `redis-server.exe` registers itself as a native Windows service through `--service-install`,
/// so no service wrapper is needed. The generated config binds to all interfaces, sets `requirepass` when a password
/// is given, and caps memory with an LRU eviction policy.
/// </summary>
[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class RedisWindowsInstaller : IPrerequisiteInstaller, ITransientDependency
{
    public Prerequisite Prerequisite => Prerequisite.Redis;
    public OsFamily Family => OsFamily.Windows;

    public IReadOnlyList<IDeployCommand> BuildSteps(InstallRequest request, CommandContext context)
    {
        var port = int.Parse(request.Option("Port", "6379"));
        // Trailing slashes are trimmed so that joined paths such as installDir + "/data" stay
        // single-slashed.
        var installDir = request.Option("InstallDir", "C:/Redis").TrimEnd('/');
        // A null or empty password leaves the requirepass line out of the config.
        var password = request.Option("Password");
        // Written into the config verbatim, for example "512mb". With allkeys-lru, any key may be
        // evicted once the cap is reached.
        var maxMemory = request.Option("MaxMemory", "512mb");
        string RedisConf()
        {
            // For example, "C:/Redis" gives "C:\Redis\data". ExtractRedis creates this directory
            // before the service starts.
            var data = installDir.Replace('/', '\\') + "\\data";
            return "bind 0.0.0.0\r\n" +
                   $"port {port}\r\n" +
                   (string.IsNullOrEmpty(password) ? string.Empty : "requirepass " + password + "\r\n") +
                   $"maxmemory {maxMemory}\r\nmaxmemory-policy allkeys-lru\r\ndir {data}\r\nlogfile \"redis.log\"\r\n";
        }

        // ExtractRedis has no skip check, so a re-run extracts over the existing files. The config
        // is written before registration because the service is installed with that file's path.
        var list = new List<IDeployCommand>
        {
            new ScriptCommand("ExtractRedis",
                c => $"New-Item -ItemType Directory -Force -Path {WinScript.Q(c, installDir + "/data")} | Out-Null; " +
                     $"$tar = Join-Path $env:SystemRoot 'System32\\tar.exe'; & $tar -xf {WinScript.Q(c, c.Require<string>(InstallKeys.RemoteFile))} -C {WinScript.Q(c, installDir)}; exit $LASTEXITCODE"),
            new WriteRemoteTextCommand("WriteRedisConf", installDir + "/redis.service.conf", c => RedisConf(), "644"),
            new ScriptCommand("RegisterService",
                // The service is only installed when it doesn't exist yet, so a re-run doesn't fail on "already exists".
                c => $"if (-not (Get-Service -Name 'Redis' -ErrorAction SilentlyContinue)) {{ & {WinScript.Q(c, installDir + "/redis-server.exe")} --service-install {WinScript.Q(c, installDir + "/redis.service.conf")} --service-name Redis --loglevel notice | Out-String | Write-Output; if ($LASTEXITCODE -ne 0) {{ exit $LASTEXITCODE }} }}; " +
                     // Starting an already running service is not an error here; the exit code is deliberately ignored.
                     $"& {WinScript.Q(c, installDir + "/redis-server.exe")} --service-start --service-name Redis | Out-String | Write-Output; Start-Service -Name 'Redis' -ErrorAction SilentlyContinue; exit 0"),
        };
        // Opening the firewall defaults to on, and the rule is added after the service has been
        // started.
        if (request.Flag("OpenFirewall", true))
        {
            list.Add(new OpenFirewallPortCommand(port, "Redis"));
        }

        return list;
    }

    public IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } = new[]
    {
        new InstallOptionSpec("Port", "Install.Port", "6379"),
        new InstallOptionSpec("Password", "Install.PasswordOptional", null, IsSecret: true, IsRequired: false),
        new InstallOptionSpec("InstallDir", "Install.InstallDir", "C:/Redis"),
        new InstallOptionSpec("MaxMemory", "Install.MaxMemory", "512mb", IsRequired: false),
        new InstallOptionSpec("OpenFirewall", "Install.OpenFirewall", "true", IsRequired: false),
    };
}
