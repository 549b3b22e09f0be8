/*
 * Deploys a package of paths to a server and detects from the analyzed content whether it is a
 * full deploy or a patch. A full package is turned into a DeployPlan from the analysis, the input
 * mappings and the project, then run as the "deploy" pipeline. A patch package goes to PatchAsync,
 * which runs the "patch" pipeline from the analysis's Patch. Both flows read the "DeployPlan" item
 * back from the CommandContext for its stamp and return it together with the run log file.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Deployments;

/// <summary>
/// Deployment app service — full deploy and patch (automatically detected).
/// </summary>
public class DeploymentAppService : DeployAppServiceBase, IDeploymentAppService
{
    private readonly IPackageAnalyzer _analyzer;
    private readonly DeployPlanBuilder _planBuilder;
    private readonly DeployPipelineBuilder _pipelineBuilder;

    public DeploymentAppService(
        IPackageAnalyzer analyzer,
        DeployPlanBuilder planBuilder,
        DeployPipelineBuilder pipelineBuilder)
    {
        _analyzer = analyzer;
        _planBuilder = planBuilder;
        _pipelineBuilder = pipelineBuilder;
    }

    /// <summary>
    /// Deploy a package (directory or zip) to a server. A full deploy / patch is auto-detected from
    /// the content; a patch package is handed over to the patch flow.
    /// </summary>
    public virtual async Task<DeployResultDto> DeployAsync(
        Guid projectId,
        Guid serverId,
        DeployInput input,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);

        // When the package is a patch, PatchAsync loads the project and analyzes the same paths a
        // second time. input.Mappings is not passed on, so the progress sink sees the analyzer's
        // output twice.
        var analysis = await _analyzer.AnalyzeAsync(input.Paths, progress, cancellationToken);
        if (analysis.IsPatch)
        {
            return await PatchAsync(projectId, serverId, new PatchInput { Paths = input.Paths }, progress, cancellationToken);
        }

        // Each input mapping is reduced to a (RelativeDir, ComponentId) pair before the plan is
        // built.
        var plan = _planBuilder.Build(analysis, input.Mappings.Select(m => new DeployMappingInput(m.RelativeDir, m.ComponentId)).ToList(), project);

        var (context, result, logFile) = await RunOnServerAsync(
            project, server, "deploy",
            ctx => _pipelineBuilder.Build(plan, ctx),
            progress, cancellationToken);

        // Stamp is null when the context holds no "DeployPlan" item after the run.
        var deployPlan = context.Get<DeployPlan>("DeployPlan");
        return ToResult(result, deployPlan?.Stamp, logFile);
    }

    /// <summary>Patch (incrementally update) the specified components from a package. A full deploy package is rejected.</summary>
    public virtual async Task<DeployResultDto> PatchAsync(
        Guid projectId,
        Guid serverId,
        PatchInput input,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);

        var analysis = await _analyzer.AnalyzeAsync(input.Paths, progress, cancellationToken);
        // A full deploy package is rejected here instead of being sent back to DeployAsync, so the
        // two methods cannot call each other in a loop.
        if (!analysis.IsPatch)
            throw new PackageNoComponentFoundException();

        // An empty LimitToComponents list is passed to BuildPatch as null, not as an empty list.
        var limit = input.LimitToComponents.Count > 0 ? input.LimitToComponents : null;

        var (context, result, logFile) = await RunOnServerAsync(
            project, server, "patch",
            ctx => _pipelineBuilder.BuildPatch(analysis.Patch!, limit, ctx),
            progress, cancellationToken);

        var deployPlan = context.Get<DeployPlan>("DeployPlan");
        return ToResult(result, deployPlan?.Stamp, logFile);
    }

    /// <summary>
    /// The duration is rounded to one decimal, so an elapsed time of 83.47 s is reported as 83.5.
    /// </summary>
    private static DeployResultDto ToResult(PipelineResult result, string? stamp, string? logFile) => new()
    {
        IsSuccess = result.IsSuccess,
        Stamp = stamp,
        FailedStep = result.FailedStep,
        Error = result.ErrorMessage,
        DurationSeconds = Math.Round(result.Elapsed.TotalSeconds, 1),
        RunLogFile = logFile
    };
}
