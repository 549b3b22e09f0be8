namespace Belrotec.LogiMaster.Deploy.Versions;

/// <summary>
/// One version directory of a component; <see cref="Record"/> is null where the directory has no
/// deploy.json.
/// </summary>
public sealed record VersionInfo(string Stamp, DeployRecord? Record, bool IsCurrent, bool IsPrevious);
