namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// A pre-requisite the target host must satisfy before a deployment project can run.
/// </summary>
public enum Prerequisite
{
    /// <summary>
    /// Only PostgreSql and MySql map to a DatabaseKind in DatabaseKinds.FromPrerequisite.
    /// </summary>
    Nssm,
    DotnetRuntime,
    Docker,
    PostgreSql,
    MySql,
    Redis,
}
