using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Common;
using Belrotec.LogiMaster.Deploy.Probes;
using Belrotec.LogiMaster.Deploy.Localization;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>
/// Prerequisites defaults to an empty list, so an initializer that omits it yields no prerequisites
/// rather than null.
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
    /// <summary>
    /// Each call builds a new command bound to a single prerequisite.
    /// </summary>
    private ProbePrerequisiteCommand CreateProbeCommand(Prerequisite p) => new(registry, checker, p);
    public Pipeline Build(ProbeRequest request, CommandContext context) => throw new System.NotImplementedException(); // TEMPBUILD
}
