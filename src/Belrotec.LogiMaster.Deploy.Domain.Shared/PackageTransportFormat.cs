namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// 交付制品的归档格式。
/// </summary>
public enum PackageTransportFormat
{
    /// <summary>
    /// Zip is 0, the value when no format is set.
    /// </summary>
    Zip,
    TarGz,
}
