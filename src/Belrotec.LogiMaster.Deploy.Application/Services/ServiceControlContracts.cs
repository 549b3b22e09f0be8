/*
 * Declares the operations for one project server's component services: reading every component's
 * service status, starting, stopping or restarting one component, and reading the tail of its log.
 * Status and control return ComponentServiceStatusDto rows. Both take an optional progress sink
 * that defaults to null, so callers may omit it. TailLogAsync has no progress sink and returns the
 * log text as a single string.
 */
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>组件服务的状态、启停与尾日志。</summary>
public interface IServiceControlAppService
{
    Task<List<ComponentServiceStatusDto>> GetStatusAsync(Guid projectId, Guid serverId, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
    Task<ComponentServiceStatusDto> ControlAsync(Guid projectId, Guid serverId, Guid componentId, ServiceOperation operation, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>Lines are clamped to 10..5000.</summary>
    Task<string> TailLogAsync(Guid projectId, Guid serverId, Guid componentId, int lines, CancellationToken cancellationToken = default);
}

/// <summary>The lower-cased name is also the history operation and run log label.</summary>
public enum ServiceOperation
{
    Start,
    Stop,
    Restart
}

/// <summary>ServiceName, State and Detail are filled only for service components.</summary>
public class ComponentServiceStatusDto
{
    public Guid ComponentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public ComponentKind Kind { get; set; }
    public bool IsService { get; set; }
    public string? ServiceName { get; set; }
    /// <summary>
    /// Defaults to NotInstalled, so a row whose state is never assigned reads as NotInstalled
    /// rather than as the enum's zero value.
    /// </summary>
    public ServiceState State { get; set; } = ServiceState.NotInstalled;
    public string? Detail { get; set; }
    public string? CurrentStamp { get; set; }
    public string? PreviousStamp { get; set; }
    public string? EntryDll { get; set; }
    public DeployStatus? CurrentStatus { get; set; }
}
