namespace Belrotec.LogiMaster.Deploy.ViewModels;

using Belrotec.LogiMaster.Deploy.Environments;

/// <summary>Display row for the startup probe - one per prerequisite probed on the active host.</summary>
public sealed class ProbeRow
{
    public ProbeRow(ProbeResultDto dto)
    {
        this.Prerequisite = dto.Prerequisite;
        this.Status = dto.Status;
        // Null Version, Detail and InstallPath become empty strings, so bindings never receive
        // null.
        this.Version = dto.Version ?? string.Empty;
        this.Detail = dto.Detail ?? string.Empty;
        this.InstallPath = dto.InstallPath ?? string.Empty;
    }

    public Prerequisite Prerequisite { get; }

    public ProbeStatus Status { get; }

    public string Version { get; }

    public string Detail { get; }

    public string InstallPath { get; }
}
