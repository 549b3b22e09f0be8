namespace Belrotec.LogiMaster.Deploy;

/// <summary>Outcome of probing a pre-requisite on a target host.</summary>
public enum ProbeStatus
{
    /// <summary>
    /// Installed is 0, so a default ProbeStatus reads as Installed, not Error.
    /// </summary>
    Installed,
    Missing,
    Outdated,
    Error,
}
