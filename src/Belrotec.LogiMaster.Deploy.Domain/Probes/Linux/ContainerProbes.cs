/*
 * Checks whether the Docker container for a database or cache prerequisite exists and is running
 * on a Linux host. ContainerProbeBase builds the docker ps script and reads its output. The three
 * subclasses differ only in their Prerequisite, and so in the container name they look for.
 */
using System;
using Belrotec.LogiMaster.Deploy.Commands;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes.Linux;

/// <summary>
/// Docker 方式托管时的探针基类：只看容器是否存在且在运行。
/// 容器名由 <see cref="Projects.ServerEntry.ContainerName"/> 按组件生成。
/// </summary>
public abstract class ContainerProbeBase : ScriptProbeBase
{
    public override OsFamily Family => OsFamily.Linux;

    protected override bool ShouldUseElevation(CommandContext context)
    {
        return context.Server.UseSudo;
    }

    protected override string BuildScript(CommandContext context)
    {
        var name = context.Server.ContainerName(Prerequisite);
        // Docker names carry a leading /, and the name filter is a pattern, so ^/name$ matches
        // only that exact container. The quadrupled braces come out as {{.Status}} after
        // interpolation, and the output looks like "Up 3 hours|image".
        return "if ! command -v docker >/dev/null 2>&1; then echo NODOCKER; else " +
               $"docker ps -a --filter 'name=^/{name}$' --format '{{{{.Status}}}}|{{{{.Image}}}}'; fi";
    }

    protected override ProbeResult Parse(string stdout, CommandContext context)
    {
        var name = context.Server.ContainerName(Prerequisite);
        if (stdout.StartsWith("NODOCKER", StringComparison.Ordinal))
        {
            // 宿主机没有 Docker。
            return ProbeResult.Missing(Prerequisite, "未安装 Docker");
        }
        if (stdout.Length == 0)
        {
            return ProbeResult.Missing(Prerequisite, $"容器 {name} 不存在");
        }
        var parts = stdout.Split('|');
        var status = parts[0].Trim();
        var image = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        // A status such as "Exited (1) 5 minutes ago" means the container exists but is stopped,
        // so it is reported as an error rather than missing.
        if (!status.StartsWith("Up", StringComparison.OrdinalIgnoreCase))
        {
            return ProbeResult.Error(Prerequisite, $"容器 {name} {status}", image, name);
        }
        return ProbeResult.Installed(Prerequisite, image, $"容器 {name} {status}", name);
    }
}

[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class PostgreSqlContainerProbe : ContainerProbeBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.PostgreSql;
}

[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class MySqlContainerProbe : ContainerProbeBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.MySql;
}

[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class RedisContainerProbe : ContainerProbeBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.Redis;
}
