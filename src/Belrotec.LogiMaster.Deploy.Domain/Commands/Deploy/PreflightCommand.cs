/*
 * Checks a target before any deploy work and fixes the plan's final stamp. Free disk space is
 * compared with the plan size, and Docker is probed only for Docker-hosted servers. The dotnet
 * runtime probe result is stored in the context and parsed into runtimes, which each package's
 * framework must satisfy. VersionStampFactory then turns plan.Stamp into one that no component's
 * version directory uses yet, and later steps read that stamp from the plan.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Parsing;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Probes;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 部署前体检：磁盘空间、Docker 就绪、框架版本，并协商版本戳。
/// </summary>
public class PreflightCommand(IPrerequisiteRegistry registry) : DeployCommandBase
{
    public override string Name => "Preflight";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var plan = context.Require<DeployPlan>(DeployContextKeys.Plan);

        // When no disk figure is in the context, the space check is skipped.
        var freeBytes = context.Get<long?>(ContextKeys.DiskFreeBytes);
        // At least three times the package size must be free, e.g. a 200 MB plan needs 600 MB; the
        // message shows the free bytes divided by 1024 twice.
        if (freeBytes is long free && free < plan.SizeBytes * 3)
        {
            throw new ChannelCommandFailedException(-1, $"磁盘剩余 {free / 1024 / 1024} MB，不足包大小的 3 倍");
        }

        if (context.Server.EffectiveServiceHost == ServiceHostKind.Docker)
        {
            await EnsureDockerReadyAsync(context, progress, cancellationToken);
        }

        var dotnet = await registry.GetProbe(Prerequisite.DotnetRuntime, context.Server).ProbeAsync(context, cancellationToken);
        context.Set(ContextKeys.Probe(Prerequisite.DotnetRuntime), dotnet);
        // Runtimes are parsed only from an Installed probe that has detail text; otherwise the
        // list is empty, and any package with a nonzero framework major fails below.
        var runtimes = dotnet.Status == ProbeStatus.Installed && dotnet.Detail is not null
            ? ParseRuntimes(dotnet.Detail)
            : [];

        foreach (var package in plan.Components.Where(c => c.Package is not null).Select(c => c.Package!))
        {
            // A framework major version of 0 skips the check for that package.
            if (package.FrameworkVersion.Major != 0
                && !DotnetRuntimeListParser.Satisfies(runtimes, package.FrameworkName, package.FrameworkVersion))
            {
                throw new PackageFrameworkNotInstalledException(package.FrameworkName, package.FrameworkVersion);
            }
        }

        // The callback reports a candidate as taken when any component already has a version
        // directory with that stamp.
        plan.Stamp = await VersionStampFactory.UniqueAsync(
            plan.Stamp,
            async candidate =>
            {
                foreach (var component in plan.Components)
                {
                    if (await context.Channel.ExistsAsync(context.Layout.VersionDir(component.Name, candidate), cancellationToken))
                    {
                        return true;
                    }
                }
                return false;
            });

        progress.Report(CommandOutput.Info(
            $"版本戳 {plan.Stamp}，组件：{string.Join(", ", plan.Components.Select(c => c.Name))}",
            Name));
    }

    /// <summary>Docker 逃生口就绪检查（测试可覆盖）。</summary>
    protected virtual async Task EnsureDockerReadyAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var docker = await registry.GetProbe(Prerequisite.Docker, context.Server).ProbeAsync(context, cancellationToken);
        context.Set(ContextKeys.Probe(Prerequisite.Docker), docker);
        if (docker.Status != ProbeStatus.Installed)
        {
            throw new ServiceDockerUnavailableException($"{docker.Status} {docker.Detail}".Trim());
        }

        var min = Version.Parse("20.10.10");
        // Keeps the leading digits and dots, e.g. 24.0.7-ce becomes 24.0.7; if the result doesn't
        // parse, the minimum-version check is skipped.
        var text = new string((docker.Version ?? string.Empty).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
        // Version compares part by part and treats a missing build as lower, so 20.10 is below
        // 20.10.10 and fails.
        if (Version.TryParse(text, out var current) && current < min)
        {
            throw new ServiceDockerUnavailableException($"Docker {docker.Version} < {min}");
        }

        progress.Report(CommandOutput.Info($"Docker {docker.Version} 就绪", Name));
    }

    /// <summary>
    /// Each Microsoft.*App name followed by a three-part version becomes one runtime, e.g.
    /// "Microsoft.NETCore.App 8.0.1" gives that name and 8.0.1; the third field is left empty.
    /// </summary>
    private static List<RuntimeInfo> ParseRuntimes(string detail) => System.Text.RegularExpressions.Regex
        .Matches(detail, @"(Microsoft\.[A-Za-z.]+App)\s+(\d+\.\d+\.\d+)")
        .Select(m => new RuntimeInfo(m.Groups[1].Value, Version.Parse(m.Groups[2].Value), string.Empty))
        .ToList();
}
