using Belrotec.LogiMaster.Deploy.Backups;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

/// <summary>
/// View-row wrapper around a <see cref="BackupFileDto"/> that formats its size and timestamp for display.
/// </summary>
public sealed class BackupRow
{
    public BackupRow(BackupFileDto dto)
    {
        Dto = dto;
    }

    public BackupFileDto Dto { get; }

    public string Name => Dto.Name;

    /// <summary>
    /// Bytes are divided by 1024 twice and shown to one decimal: 1572864 bytes shows as "1.5 MB".
    /// </summary>
    public string Size => $"{Dto.SizeBytes / 1024d / 1024d:F1} MB";

    /// <summary>
    /// The time is converted to local time before formatting.
    /// </summary>
    public string LastWrite => Dto.LastWrite.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}
