namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// The stream a deployment command output line originated from. <see cref="Stdout"/>/<see cref="Stderr"/>
/// mirror the OS streams; <see cref="Info"/>/<see cref="Warning"/>/<see cref="Error"/> are synthetic
/// levels emitted by the host itself.
/// </summary>
public enum OutputStream
{
    /// <summary>
    /// A CommandOutput must name its stream, and each factory sets exactly one member.
    /// </summary>
    Stdout,
    Stderr,
    Info,
    Warning,
    Error,
}
