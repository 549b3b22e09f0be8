namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// Component kind of a deployment project; <see cref="Unknown"/> marks a component whose kind
/// could not be determined.
/// </summary>
public enum ComponentKind
{
    /// <summary>
    /// Unknown is 0, so an unset kind falls to the default arms of ComponentConventions.
    /// </summary>
    Unknown,
    DbMigrator,
    AuthServer,
    HttpApiHost,
    BlazorServer,
    BlazorWebAssemblyHost,
}
