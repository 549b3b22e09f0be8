/*
 * Contracts for sending a release to one server. DeployInput carries package paths plus mappings
 * from package subfolders to project components, and PatchInput carries loose files with an
 * optional component filter. Both operations stream CommandOutput and return a DeployResultDto
 * with the stamp, failure details, duration and the path of the run log.
 */
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Deployments;

/// <summary>整包部署与补丁；DeployAsync 遇到补丁包时转交 PatchAsync。</summary>
public interface IDeploymentAppService
{
    Task<DeployResultDto> DeployAsync(Guid projectId, Guid serverId, DeployInput input, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
    Task<DeployResultDto> PatchAsync(Guid projectId, Guid serverId, PatchInput input, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
}

public class DeployInput
{
    public List<string> Paths { get; set; } = new();
    /// <summary>
    /// Each entry pairs a RelativeDir, as reported by PackageComponentDto.RelativeDir, with the
    /// project component that should receive it.
    /// </summary>
    public List<DeployMappingDto> Mappings { get; set; } = new();
}

/// <summary>Which project component a package part (by relative dir) deploys to.</summary>
public class DeployMappingDto
{
    public string RelativeDir { get; set; } = string.Empty;
    public Guid ComponentId { get; set; }
}

public class PatchInput
{
    public List<string> Paths { get; set; } = new();
    /// <summary>Component names; empty means no limit.</summary>
    public List<string> LimitToComponents { get; set; } = new();
}

public class DeployResultDto
{
    public bool IsSuccess { get; set; }
    public string? Stamp { get; set; }
    public string? FailedStep { get; set; }
    public string? Error { get; set; }
    public double DurationSeconds { get; set; }
    public string? RunLogFile { get; set; }
}
