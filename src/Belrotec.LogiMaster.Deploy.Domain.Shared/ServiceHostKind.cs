namespace Belrotec.LogiMaster.Deploy;

/// <summary>The execution mode of a long-running component service: a native OS service
/// or a Docker container.</summary>
public enum ServiceHostKind
{
    /// <summary>
    /// Native is 0, the host kind when none is set.
    /// </summary>
    Native,
    Docker,
}
