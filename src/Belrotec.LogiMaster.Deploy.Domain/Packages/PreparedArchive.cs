namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>
/// 待上传的档案：本地路径、SHA-256 摘要、字节数与传输格式。
/// </summary>
public sealed record PreparedArchive(
    string LocalPath,
    string Sha256,
    long SizeBytes,
    PackageTransportFormat Format);
