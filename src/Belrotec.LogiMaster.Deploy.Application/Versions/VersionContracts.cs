/*
 * Contracts for the version folders of each component on a server. GetListAsync groups VersionDto
 * entries by component, with current and previous flags and the details of the deploy record.
 * GetHistoryAsync returns past operations newest first. RollbackAsync moves a component to an
 * earlier stamp, CleanupAsync deletes old versions and package files, and both stream output and
 * return one shared result type.
 */
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Versions;

/// <summary>服务器上各组件的版本、历史、回滚与清理。</summary>
public interface IVersionAppService
{
    Task<List<ComponentVersionsDto>> GetListAsync(Guid projectId, Guid serverId, CancellationToken cancellationToken = default);
    /// <summary>The newest <paramref name="take"/> events (at least one).</summary>
    Task<List<HistoryEventDto>> GetHistoryAsync(Guid projectId, Guid serverId, int take = 100, CancellationToken cancellationToken = default);
    Task<VersionOperationResultDto> RollbackAsync(Guid projectId, Guid serverId, RollbackInput input, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
    Task<VersionOperationResultDto> CleanupAsync(Guid projectId, Guid serverId, CleanupInput input, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
}

public class ComponentVersionsDto
{
    /// <summary>
    /// This id is what RollbackInput.ComponentId expects when rolling this component back.
    /// </summary>
    public Guid ComponentId { get; set; }
    /// <summary>The component's name.</summary>
    public string Component { get; set; } = string.Empty;
    public ComponentKind Kind { get; set; }
    public List<VersionDto> Versions { get; set; } = new();
}

/// <summary>A version folder; the record-derived members are null when it has no deploy record.</summary>
public class VersionDto
{
    public string Stamp { get; set; } = string.Empty;
    public DeployStatus? Status { get; set; }
    /// <summary>
    /// Folder names are unique per component, so at most one version of a component can carry each
    /// of the IsCurrent and IsPrevious flags.
    /// </summary>
    public bool IsCurrent { get; set; }
    public bool IsPrevious { get; set; }
    public bool IsPatch { get; set; }
    public string? EntryDll { get; set; }
    public string? DeployedBy { get; set; }
    public DateTimeOffset? FinishedAtUtc { get; set; }
    public double? DurationSeconds { get; set; }
    public string? OriginalZip { get; set; }
    public long? SizeBytes { get; set; }
    public string? FailedStep { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Plain bool instead of nullable, so a version without a record reads as false, not unknown.
    /// </summary>
    public bool MigrationRan { get; set; }
    public string? BackupFile { get; set; }
}

public class HistoryEventDto
{
    public DateTimeOffset Timestamp { get; set; }
    public string Operation { get; set; } = string.Empty;
    public string? Component { get; set; }
    public string? Stamp { get; set; }
    public string? Previous { get; set; }
    public string Result { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public class RollbackInput
{
    public Guid ComponentId { get; set; }
    /// <summary>
    /// Must be one of the VersionDto.Stamp values listed for the same component.
    /// </summary>
    public string TargetStamp { get; set; } = string.Empty;
    /// <summary>Allow rolling back to a version whose deploy failed.</summary>
    public bool AllowFailedTarget { get; set; }
}

public class CleanupInput
{
    /// <summary>Null keeps the project's retention count.</summary>
    public int? KeepCount { get; set; }
}

public class VersionOperationResultDto
{
    public bool IsSuccess { get; set; }
    public string? FailedStep { get; set; }
    public string? Error { get; set; }
    public double DurationSeconds { get; set; }
    /// <summary>Cleanup only; package files carry a "packages/" prefix.</summary>
    public List<string> Deleted { get; set; } = new();
}
