namespace Belrotec.LogiMaster.Deploy.Probes;

/// <summary>探测结果。</summary>
public sealed record ProbeResult(
    Prerequisite Prerequisite,
    ProbeStatus Status,
    string? Version,
    string? Detail,
    string? InstallPath)
{
    /// <summary>构造「未安装」结果。</summary>
    public static ProbeResult Missing(Prerequisite p, string? detail = null)
        => new(p, ProbeStatus.Missing, null, detail, null);

    /// <summary>构造「已安装」结果。</summary>
    public static ProbeResult Installed(Prerequisite p, string version, string? detail = null, string? installPath = null)
        => new(p, ProbeStatus.Installed, version, detail, installPath);

    /// <summary>构造「探测失败」结果。</summary>
    public static ProbeResult Error(Prerequisite p, string detail, string? version = null, string? installPath = null)
        => new(p, ProbeStatus.Error, version, detail, installPath);
}
