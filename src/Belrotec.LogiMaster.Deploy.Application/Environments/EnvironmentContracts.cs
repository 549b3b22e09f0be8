using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Environments;

/// <summary>服务器连通性测试、外部服务检查与环境探测。</summary>
public interface IEnvironmentAppService
{
    Task<OsInfoDto> TestConnectionAsync(Guid projectId, Guid serverId, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>Tests the unsaved form values of the server editor.</summary>
    Task<OsInfoDto> TestConnectionAsync(Guid projectId, SaveServerInput server, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
    Task<ServiceCheckDto> CheckServiceAsync(Guid projectId, SaveServerInput server, ServerPrerequisiteDto prerequisite, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>A failed probe is reported in the result, not thrown.</summary>
    Task<ProbeMatrixDto> ProbeAsync(Guid projectId, Guid serverId, ProbeInput input, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default);
}

public class OsInfoDto
{
    /// <summary>As the target reports it (a string, not <see cref="OsFamily"/>).</summary>
    public string Family { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Arch { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
    public string Glibc { get; set; } = string.Empty;
    public DateTimeOffset? ServerTime { get; set; }
    public double? ClockSkewSeconds { get; set; }
}

/// <summary>A null IsAuthenticated means no login was tried, and counts as passing.</summary>
public class ServiceCheckDto
{
    public Prerequisite Prerequisite { get; set; }
    /// <summary>"host:port" after defaults were applied.</summary>
    public string Endpoint { get; set; } = string.Empty;
    public bool IsReachable { get; set; }
    public bool? IsAuthenticated { get; set; }
    public string? Version { get; set; }
    public string Detail { get; set; } = string.Empty;
}

/// <summary>Empty probes every prerequisite configured on the server.</summary>
public class ProbeInput
{
    public List<Prerequisite> Prerequisites { get; set; } = new();
}

public class ProbeMatrixDto
{
    public bool IsSuccess { get; set; }
    public string? Error { get; set; }
    public long? DiskFreeBytes { get; set; }
    /// <summary>Stays empty when the probe stopped before reading the OS.</summary>
    public OsInfoDto Os { get; set; } = new();
    public List<ProbeResultDto> Results { get; set; } = new();
}

public class ProbeResultDto
{
    public Prerequisite Prerequisite { get; set; }
    public ProbeStatus Status { get; set; }
    public string? Version { get; set; }
    public string? Detail { get; set; }
    public string? InstallPath { get; set; }
}
