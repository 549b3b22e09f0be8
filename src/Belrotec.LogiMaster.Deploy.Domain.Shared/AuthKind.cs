namespace Belrotec.LogiMaster.Deploy;

/// <summary>Authentication methods supported for a deployment channel.</summary>
public enum AuthKind
{
    /// <summary>
    /// Password is 0, so an unset AuthKind reads as Password.
    /// </summary>
    Password,
    PrivateKey,
}
