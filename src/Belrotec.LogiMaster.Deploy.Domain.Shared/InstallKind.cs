/*
 * Installer kinds selected by a catalog entry's InstallKind property, where QuietExe is the
 * default.
 */
namespace Belrotec.LogiMaster.Deploy;

/// <summary>Installer package kind.</summary>
public enum InstallKind
{
    QuietExe,
    Zip,
    TarGz,
    DockerImage,
    Unattended,
    PackageBundle,
}
