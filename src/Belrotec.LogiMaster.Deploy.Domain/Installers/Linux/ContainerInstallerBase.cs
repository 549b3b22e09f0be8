/*
 * Base for Linux installers that run a middleware product as a Docker container from an offline
 * image tar. BuildSteps reads the container name, port and data directory from the request
 * options, falling back to per-subclass defaults. It records the container name on the server
 * entry and returns a load step, a run-or-start step and, optionally, a firewall step. Subclasses
 * supply the prerequisite, defaults, option specs and docker run arguments. The load step reads
 * the uploaded tar path from the context only when it executes, so an earlier step must have set
 * InstallKeys.RemoteFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;

namespace Belrotec.LogiMaster.Deploy.Installers.Linux;

/// <summary>容器化中间件装配步骤：docker load（离线 tar）并以 docker run 启动。</summary>
public abstract class ContainerInstallerBase : IPrerequisiteInstaller
{
    public abstract Prerequisite Prerequisite { get; }

    public OsFamily Family => OsFamily.Linux;

    public IReadOnlyList<IDeployCommand> BuildSteps(InstallRequest request, CommandContext context)
    {
        var containerName = request.Option("ContainerName", context.Server.ContainerName(Prerequisite));
        context.Server.Containers[Prerequisite] = containerName;
        // int.Parse throws when the Port option is not a number, before any step is built.
        var port = int.Parse(request.Option("Port", DefaultPort.ToString()));
        var dataDir = request.Option("DataDir", DefaultDataDir);
        var image = request.Package.Args.FirstOrDefault()
                    ?? throw new InvalidOperationException("Catalog entry has no image tag in args[0]");

        // Single-quotes a value for the shell, turning each embedded quote into '\'' so that it's
        // becomes 'it'\''s'.
        Func<string, string> q = s => "'" + s.Replace("'", "'\\''") + "'";

        var steps = new List<IDeployCommand>
        {
            new ScriptCommand("DockerLoad",
                c => "docker load -i " + q(c.Require<string>(InstallKeys.RemoteFile)),
                timeout: TimeSpan.FromMinutes(10), useElevation: true),
            new ScriptCommand("DockerRun",
                _ => $"mkdir -p {q(dataDir)}\n" +
                     $"if docker ps -a --format '{{{{.Names}}}}' | grep -qx {q(containerName)}; then docker start {q(containerName)} >/dev/null; echo 'container existed, started'; " +
                     $"else docker run -d --name {q(containerName)} --restart unless-stopped {RunArguments(request, containerName, port, dataDir, image)} >/dev/null; echo 'container created'; fi",
                timeout: TimeSpan.FromMinutes(5), useElevation: true),
        };

        // The firewall step is added unless the OpenFirewall option turns it off; when the option
        // is missing it is on.
        if (request.Flag("OpenFirewall", true))
        {
            steps.Add(new OpenFirewallPortCommand(port, Prerequisite.ToString()));
        }

        return steps;
    }

    protected abstract string RunArguments(InstallRequest request, string containerName, int port, string dataDir, string image);

    public abstract IReadOnlyList<InstallOptionSpec> OptionSpecs { get; }

    protected abstract int DefaultPort { get; }

    protected abstract string DefaultDataDir { get; }
}
