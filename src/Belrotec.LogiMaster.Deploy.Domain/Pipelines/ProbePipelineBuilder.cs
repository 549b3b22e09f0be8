/*
 * Builds the probe pipeline: connect and identify the OS, optionally create the deployment layout,
 * read free disk space, then probe each requested prerequisite.
 */
using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Common;
using Belrotec.LogiMaster.Deploy.Probes;
using Belrotec.LogiMaster.Deploy.Localization;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>
/// By default there are no prerequisites and no layout creation, so an empty request still connects
/// and reads disk space.
/// </summary>
public sealed class ProbeRequest
{
    public IReadOnlyList<Prerequisite> Prerequisites { get; init; } = new List<Prerequisite>();
    public bool EnsureLayout { get; init; }
}

public class ProbePipelineBuilder(
    IPrerequisiteRegistry registry,
    ExternalServiceChecker checker,
    DeployExceptionLocalizer messages) : IPipelineBuilder<ProbeRequest>, ITransientDependency
{
    private ProbePrerequisiteCommand CreateProbeCommand(Prerequisite p) => new(registry, checker, p);

    /// <summary>
    /// 连接并识别系统，按需建部署树，读磁盘余量，再逐项探测所请求的前置组件；
    /// 结果留在 ctx 的 OsInfo、DiskFreeBytes 与 Probe:&lt;X&gt; 下。
    /// </summary>
    public Pipeline Build(ProbeRequest request, CommandContext context)
    {
        var steps = new List<IDeployCommand> { new ConnectAndProbeOsCommand() };
        if (request.EnsureLayout)
        {
            steps.Add(new EnsureLayoutCommand());
        }

        steps.Add(new ProbeDiskCommand());
        // One probe is added per entry in request order, so a repeated prerequisite is probed
        // twice.
        foreach (var p in request.Prerequisites)
        {
            steps.Add(CreateProbeCommand(p));
        }

        // Only a message formatter is passed, with no failure handler and no closing steps.
        return new Pipeline("Probe", steps, formatMessage: messages.Localize);
    }
}
