/*
 * Contract for inspecting a release before it is deployed. AnalyzeAsync takes either one zip or
 * loose files and returns the source's hash, size and stamp. For a full package it lists the
 * components found, each with its entry DLL, framework, warnings and a proposed project component
 * with a score; for a patch it lists the loose files.
 */
namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>发布包分析：识别组件并建议对应的项目组件。</summary>
public interface IPackageAppService
{
    Task<PackageAnalysisDto> AnalyzeAsync(Guid projectId, AnalyzePackageInput input, CancellationToken cancellationToken = default);
}

/// <summary>One zip, or loose files (a patch).</summary>
public class AnalyzePackageInput
{
    public List<string> Paths { get; set; } = new();
}

public class PackageAnalysisDto
{
    public string SourcePath { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    /// <summary>
    /// Stamp below is the text form of this moment, for example 2024-03-05 14:07:09 local time
    /// gives "20240305-140709".
    /// </summary>
    public DateTimeOffset StampTime { get; set; }
    /// <summary>yyyyMMdd-HHmmss, local time.</summary>
    public string Stamp { get; set; } = string.Empty;
    public bool IsPatch { get; set; }
    public List<PackageComponentDto> Components { get; set; } = new();
    public List<PatchFileDto> PatchFiles { get; set; } = new();
}

public class PackageComponentDto
{
    /// <summary>"" is the archive root.</summary>
    public string RelativeDir { get; set; } = string.Empty;
    public string EntryDll { get; set; } = string.Empty;
    public ComponentKind Kind { get; set; }
    /// <summary>
    /// Both framework fields are nullable, so a component whose runtimeconfig names nothing comes
    /// back with no framework at all.
    /// </summary>
    public string? FrameworkName { get; set; }
    /// <summary>Null when the runtimeconfig names no framework.</summary>
    public string? FrameworkVersion { get; set; }
    public long SizeBytes { get; set; }
    public DateTimeOffset EntryDllLastWrite { get; set; }
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Null when no project component was proposed; otherwise the id is of the kind
    /// DeployMappingDto.ComponentId expects.
    /// </summary>
    public Guid? SuggestedComponentId { get; set; }
    public int Score { get; set; }
}

public class PatchFileDto
{
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTimeOffset LastWrite { get; set; }
}
