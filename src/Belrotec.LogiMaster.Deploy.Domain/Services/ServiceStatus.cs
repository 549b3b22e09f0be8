namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>服务状态及附加说明。</summary>
public sealed record ServiceStatus(ServiceState State, string? Detail = null);
