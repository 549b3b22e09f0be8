namespace Belrotec.LogiMaster.Deploy.Updates;

/// <summary>The release server's client manifest (<c>latest.json</c>).</summary>
public class UpdateManifest
{
    public string Version { get; set; } = string.Empty;

    /// <summary>Where the update package is downloaded from.</summary>
    public string Url { get; set; } = string.Empty;

    public string? Sha256 { get; set; }

    public long SizeBytes { get; set; }

    public string? Notes { get; set; }
}

/// <summary>
/// The outcome of an update check: a newer version is available with its manifest, or none is, or
/// the check failed with <see cref="Error"/>.
/// </summary>
public class UpdateCheckResult
{
    public bool IsAvailable { get; set; }

    public string? Error { get; set; }

    public UpdateManifest? Manifest { get; set; }
}
