/*
 * Probes one prerequisite on the target. The registry picks a native probe for the server, and for
 * prerequisites with an endpoint the external checker also runs and FromCheck merges the two
 * results. The final ProbeResult is stored under a per-prerequisite context key and reported at a
 * level chosen by its status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Probes;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Commands.Common;

/// <summary>
/// 返回完整结果而不是 bool。"没装"和"装了但验不了(残缺)"的处置完全不同：
/// 前者是缺失项，后者是<strong>探针结论本身就是错的</strong>——把残缺的 Java 当成"已装 1.8"，
/// 部署会一路跑到起服务才死，而那时的报错指向的完全不是真正的根因。
/// </summary>
public class ProbePrerequisiteCommand : DeployCommandBase
{
    private readonly IPrerequisiteRegistry _registry;
    private readonly ExternalServiceChecker _checker;
    private readonly Prerequisite _prerequisite;

    public ProbePrerequisiteCommand(
        IPrerequisiteRegistry registry,
        ExternalServiceChecker checker,
        Prerequisite prerequisite)
    {
        _registry = registry;
        _checker = checker;
        _prerequisite = prerequisite;
    }

    public override string Name => "Probe:" + _prerequisite;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var probe = _registry.GetProbe(_prerequisite, context.Server);

        // 本机探针只能回答"装在这台机器上没有"。
        var native = await probe.ProbeAsync(context, cancellationToken);

        // 带远程端点的组件，原生探针只看本机、答不了真正关心的问题，
        // 得再探一次服务器配置里的那个端点，并把两份结论合到一起。
        var result = native;
        if (ServerPrerequisite.HasEndpoint(_prerequisite))
        {
            var endpoint = context.Server.GetPrerequisite(_prerequisite);
            var check = await _checker.CheckAsync(context, _prerequisite, endpoint, cancellationToken);
            result = FromCheck(native, check);
        }

        // The full result is stored whatever the status, so later steps can read version, detail
        // and install path, not just pass or fail.
        context.Set(ContextKeys.Probe(_prerequisite), result);
        // Trim only strips the ends when Version or Detail is empty; inner double spaces remain.
        var line = $"{_prerequisite}: {result.Status} {result.Version} {result.Detail}".Trim();
        // Any status other than Installed and Error, such as a missing prerequisite, is reported
        // as a warning.
        progress.Report(result.Status switch
        {
            ProbeStatus.Installed => CommandOutput.Info(line, Name),
            ProbeStatus.Error => CommandOutput.Error(line, Name),
            _ => CommandOutput.Warning(line, Name),
        });
    }

    /// <summary>
    /// 端点探测的结论套到原生探测上：原生的可执行路径保留（那是工具自己的位置，端点探测不知道），
    /// 版本优先用端点报出的那份、没有时退回原生的，两边的说明拼在一起。
    /// 端点不通记为缺失，端点可达但登录不上记为错误。
    /// </summary>
    public static ProbeResult FromCheck(ProbeResult native, ServiceCheckResult check)
    {
        // Endpoint detail comes first. Check "port closed" with native "not found" gives "port
        // closed；not found", and an empty native detail leaves only the endpoint's.
        var detail = string.IsNullOrEmpty(native.Detail)
            ? check.Detail
            : check.Detail + "；" + native.Detail;
        var version = check.Version ?? native.Version;

        // Reachability is tested first, so an unreachable endpoint is always Missing and never
        // Error, whatever its authentication flag says.
        if (!check.IsReachable)
        {
            return ProbeResult.Missing(native.Prerequisite, detail);
        }

        // 服务可达，但认证没有通过。
        if (check.IsAuthenticated is false)
        {
            return ProbeResult.Error(native.Prerequisite, detail, version, native.InstallPath);
        }

        return ProbeResult.Installed(native.Prerequisite, version, detail, native.InstallPath);
    }
}
