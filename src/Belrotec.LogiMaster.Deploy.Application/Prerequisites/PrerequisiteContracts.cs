/*
 * A two-step installer wizard for server prerequisites. GetInstallPlanAsync returns, for one
 * prerequisite on one server, the OS family, the catalog packages that can be installed and the
 * installer options with their defaults. The caller picks one package by its Id and fills option
 * values keyed by InstallOptionDto.Key into an InstallInput. InstallAsync then streams output and
 * reports the outcome, the probed status and the installed version.
 */
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Prerequisites;

/// <summary>前置组件安装向导：安装计划（可选包与选项）与执行安装。</summary>
public interface IPrerequisiteAppService
{
    Task<InstallPlanDto> GetInstallPlanAsync(Guid projectId, Guid serverId, Prerequisite prerequisite, CancellationToken cancellationToken = default);
    Task<InstallResultDto> InstallAsync(Guid projectId, Guid serverId, InstallInput input, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
}

public class InstallPlanDto
{
    public Prerequisite Prerequisite { get; set; }
    public OsFamily Os { get; set; }
    public List<CatalogEntryDto> Packages { get; set; } = new();
    public List<InstallOptionDto> Options { get; set; } = new();
}

public class CatalogEntryDto
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>The file is already in the local packages folder.</summary>
    public bool IsLocallyAvailable { get; set; }
    public string? Notes { get; set; }
}

/// <summary>An installer option, its default already taken from the server's saved values where present.</summary>
public class InstallOptionDto
{
    public string Key { get; set; } = string.Empty;
    public string LabelKey { get; set; } = string.Empty;
    public string? DefaultValue { get; set; }
    public bool IsSecret { get; set; }
    public bool IsRequired { get; set; }
}

public class InstallInput
{
    public Prerequisite Prerequisite { get; set; }
    /// <summary>
    /// Expected to be the Id of one of the CatalogEntryDto entries in the plan for the same
    /// prerequisite.
    /// </summary>
    public string CatalogId { get; set; } = string.Empty;
    /// <summary>
    /// Keys are InstallOptionDto.Key values and every value is a plain string, including those of
    /// options marked IsSecret.
    /// </summary>
    public Dictionary<string, string> Options { get; set; } = new();
}

public class InstallResultDto
{
    public bool IsSuccess { get; set; }
    public string? FailedStep { get; set; }
    public string? Error { get; set; }
    public double DurationSeconds { get; set; }
    public string? RunLogFile { get; set; }
    /// <summary>
    /// Status and Version are nullable, so a run that stops before the check can leave them unset.
    /// </summary>
    public ProbeStatus? Status { get; set; }
    public string? Version { get; set; }
}
