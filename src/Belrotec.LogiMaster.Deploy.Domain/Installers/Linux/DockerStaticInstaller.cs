/*
 * Builds the ordered steps that install Docker on Linux from an uploaded archive of static
 * binaries. The archive is unpacked so that its docker folder lands in /usr/bin. Three systemd
 * unit files are then written from embedded text, and finally systemd is reloaded and containerd
 * and docker are enabled. The archive path is read from InstallKeys.RemoteFile at execution time,
 * and the installer takes no user options.
 */
using System;
using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Installers.Linux;

/// <summary>离线安装 Docker：解包静态二进制 → containerd unit → docker.socket → docker.service。</summary>
[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class DockerStaticInstaller : IPrerequisiteInstaller, ITransientDependency
{
    public Prerequisite Prerequisite => Prerequisite.Docker;

    public OsFamily Family => OsFamily.Linux;

    public IReadOnlyList<IDeployCommand> BuildSteps(InstallRequest request, CommandContext context)
    {
        // The unit files must exist before EnableDocker runs daemon-reload. Because the commands
        // are chained with &&, the closing docker info call fails the step if the daemon is not
        // answering after the two-second wait. groupadd -f succeeds when the group already exists.
        return
        [
            new ScriptCommand("ExtractDockerBinaries",
                context => "tmp=$(mktemp -d) && tar -xzf "
                           + context.Platform.Quote(context.Require<string>(InstallKeys.RemoteFile))
                           + " -C \"$tmp\" && cp \"$tmp\"/docker/* /usr/bin/ && rm -rf \"$tmp\" && /usr/bin/docker --version",
                timeout: TimeSpan.FromMinutes(10), useElevation: true),
            new WriteRemoteTextCommand("WriteContainerdUnit", "/etc/systemd/system/containerd.service",
                _ => PackageCatalog.ReadEmbeddedText("containerd.service"), "644"),
            new WriteRemoteTextCommand("WriteDockerSocket", "/etc/systemd/system/docker.socket",
                _ => PackageCatalog.ReadEmbeddedText("docker.socket"), "644"),
            new WriteRemoteTextCommand("WriteDockerUnit", "/etc/systemd/system/docker.service",
                _ => PackageCatalog.ReadEmbeddedText("docker.service"), "644"),
            new ScriptCommand("EnableDocker",
                _ => "groupadd -f docker && systemctl daemon-reload && systemctl enable --now containerd docker >/dev/null 2>&1 && sleep 2 && docker info --format '{{.ServerVersion}}'",
                timeout: TimeSpan.FromMinutes(5), useElevation: true),
        ];
    }

    /// <summary>
    /// The list is empty, so the user is asked for nothing.
    /// </summary>
    public IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } = Array.Empty<InstallOptionSpec>();
}
