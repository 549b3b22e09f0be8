namespace Belrotec.LogiMaster.Deploy.Probes;

/// <summary>外部服务探测结论：IsReachable 表示端口是否可达；
/// IsAuthenticated 为 null 表示未验证账号（不可达或服务器上没有客户端）。</summary>
public sealed record ServiceCheckResult(bool IsReachable, bool? IsAuthenticated, string? Version, string Detail);
