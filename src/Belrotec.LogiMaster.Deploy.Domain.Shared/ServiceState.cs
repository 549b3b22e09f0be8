namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// The observed state of a component service. <c>NotInstalled</c> means the definition is
/// absent; <c>Unknown</c> means the probe itself could not determine the state.
/// </summary>
public enum ServiceState
{
    /// <summary>
    /// Unknown is 0, so a default ServiceState means the state was not determined.
    /// </summary>
    Unknown,
    NotInstalled,
    Stopped,
    Running,
    Starting,
    Stopping,
    Failed,
}
