using System.Collections.Generic;

namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>
/// Pre-requisite package catalog entry (checksum, download URL, silent-install parameters).
/// </summary>
public class PackageCatalogEntry
{
    /// <summary>Stable id (e.g., <c>dotnet-runtime-9.0.16-win-x64</c>).</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Logical pre-requisite.</summary>
    public Prerequisite Prerequisite { get; set; }

    /// <summary>
    /// No default is set, so an unset entry gets Windows, the first OsFamily member.
    /// </summary>
    public OsFamily Os { get; set; }

    /// <summary><c>x64</c> or <c>arm64</c>.</summary>
    public string Arch { get; set; } = "x64";

    /// <summary>Version (e.g., 9.0.16 / 3.1.14 / 26.3.6.6).</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>Local file name (MSI/EXE/ZIP/DEB...).</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Download URL.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>SHA256 hash.</summary>
    public string? Sha256 { get; set; }

    /// <summary>Installer kind.</summary>
    public InstallKind InstallKind { get; set; } = InstallKind.QuietExe;

    /// <summary>Quiet install argument list.</summary>
    public List<string> Args { get; set; } = [];

    /// <summary>Allowed exit codes.</summary>
    public List<int> SuccessExitCodes { get; set; } = [];

    public string? RemoteStagingName { get; set; }

    /// <summary>
    /// Starts empty. IsHelper marks entries that are helper assets themselves.
    /// </summary>
    public List<string> Helpers { get; set; } = [];

    /// <summary>Whether the entry is a helper asset only.</summary>
    public bool IsHelper { get; set; }

    public string? Notes { get; set; }
}
