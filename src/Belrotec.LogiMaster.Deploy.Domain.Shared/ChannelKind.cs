namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// The execution channel for a deployment target.
/// </summary>
public enum ChannelKind
{
    /// <summary>
    /// Local is 0 and so is the value of an unset ChannelKind.
    /// </summary>
    Local,
    Ssh,
}
