/*
 * Reports whether Docker is installed on a Linux host and whether its daemon answers, based on one
 * line of script output.
 */
using System;
using Belrotec.LogiMaster.Deploy.Commands;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes.Linux;

[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class DockerProbe : ScriptProbeBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.Docker;
    public override OsFamily Family => OsFamily.Linux;
    protected override bool ShouldUseElevation(CommandContext context)
    {
        return context.Server.UseSudo;
    }

    protected override string BuildScript(CommandContext context)
    {
        // docker version asks the daemon for its version, so v is empty when the daemon is down,
        // and the || true parts keep such failures from aborting the script. Typical output is
        // FOUND|VERSION=24.0.7|ACTIVE=active.
        return "if command -v docker >/dev/null 2>&1; then " +
               "v=$(docker version --format '{{.Server.Version}}' 2>/dev/null || true); " +
               "a=$(systemctl is-active docker 2>/dev/null || true); " +
               "echo \"FOUND|VERSION=$v|ACTIVE=$a\"; else echo MISSING; fi";
    }

    protected override ProbeResult Parse(string stdout, CommandContext context)
    {
        if (!stdout.StartsWith("FOUND", StringComparison.Ordinal))
        {
            return ProbeResult.Missing(Prerequisite);
        }
        var version = ScriptProbeBase.ValueOf(stdout, "VERSION");
        var active = ScriptProbeBase.ValueOf(stdout, "ACTIVE");
        // An empty version after FOUND means the client exists but the daemon did not answer.
        if (version.Length == 0)
        {
            return ProbeResult.Error(Prerequisite, $"docker 已安装但守护进程未运行（systemd: {active}）", null, "/usr/bin/docker");
        }
        return ProbeResult.Installed(Prerequisite, version, $"systemd: {active}", "/usr/bin/docker");
    }
}
