/*
 * For Docker-hosted services on Linux, checks that the server's .NET runtime image is on the
 * Docker host and contains the required ASP.NET Core runtime. ProbeAsync first checks that an
 * image can be resolved at all; then the base probe runs the script. Parse reads the markers or
 * the --list-runtimes output through DotnetRuntimeListParser.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Parsing;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Services;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes.Linux;

/// <summary>
/// Docker 部署模式：运行时装在 Docker 主机上。镜像名由 <see cref="DockerRuntimeImageResolver"/> 解析，
/// 探针用 <c>docker run --rm --entrypoint dotnet</c> 执行 <c>--list-runtimes</c>，覆盖镜像的 ENTRYPOINT。
/// </summary>
[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class DotnetRuntimeDockerProbe : ScriptProbeBase, ITransientDependency
{
    private readonly DockerRuntimeImageResolver _images;

    public DotnetRuntimeDockerProbe(DockerRuntimeImageResolver images)
    {
        _images = images;
    }

    public override Prerequisite Prerequisite => Prerequisite.DotnetRuntime;
    public override OsFamily Family => OsFamily.Linux;
    public override ServiceHostKind? ServiceHost => ServiceHostKind.Docker;

    /// <summary>需要启动一次容器，超时给够。</summary>
    protected override TimeSpan ProbeTimeout => TimeSpan.FromMinutes(2);

    public override Task<ProbeResult> ProbeAsync(CommandContext context, CancellationToken cancellationToken)
    {
        // With no mapped image there is nothing to inspect, so an error is returned before any
        // remote command runs.
        if (_images.TryResolve(context.Server) is null)
        {
            return Task.FromResult(ProbeResult.Error(Prerequisite,
                $"安装包对照表里没有 .NET {DockerRuntimeImageResolver.RequiredVersion(context.Server)} 的运行时镜像"));
        }
        return base.ProbeAsync(context, cancellationToken);
    }

    protected override bool ShouldUseElevation(CommandContext context)
    {
        return context.Server.UseSudo;
    }

    protected override string BuildScript(CommandContext context)
    {
        var image = context.Platform.Quote(_images.Resolve(context.Server));
        // Each marker line ends with exit 0, so only one of NODOCKER, MISSING or the runtime list
        // is printed. docker image inspect looks only at images already on the host. The probe
        // container runs with no network and is deleted afterwards.
        return "if ! command -v docker >/dev/null 2>&1; then echo NODOCKER; exit 0; fi\n" +
               $"if ! docker image inspect {image} >/dev/null 2>&1; then echo MISSING; exit 0; fi\n" +
               $"docker run --rm --network none --entrypoint dotnet {image} --list-runtimes";
    }

    protected override ProbeResult Parse(string stdout, CommandContext context)
    {
        var image = _images.Resolve(context.Server);
        if (stdout.StartsWith("NODOCKER", StringComparison.Ordinal))
        {
            // 宿主机没有 Docker。
            return ProbeResult.Missing(Prerequisite, "未安装 Docker");
        }
        if (stdout.StartsWith("MISSING", StringComparison.Ordinal))
        {
            return ProbeResult.Missing(Prerequisite, $"运行时镜像 {image} 未导入");
        }

        var runtimes = DotnetRuntimeListParser.Parse(stdout);
        var required = context.Server.RequiredRuntimeVersion;
        // A null result is treated as the required runtime being absent from the image.
        var version = DotnetRuntimeListParser.HighestAspNetCore(runtimes, required);
        var summary = string.Join(", ", runtimes.Select(r => $"{r.Name} {r.Version}"));
        if (version is not null)
        {
            return ProbeResult.Installed(Prerequisite, version.ToString(), summary, image);
        }
        // When nothing parsed, the raw output is shown so the container's own error text reaches
        // the user.
        return ProbeResult.Error(Prerequisite, $"镜像 {image} 里没有 ASP.NET Core {required} 运行时：{(summary.Length == 0 ? stdout : summary)}", null, image);
    }
}
