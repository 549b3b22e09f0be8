using System;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>
/// A streamed output line from a deployment command.
/// </summary>
/// <param name="Timestamp">Local host timestamp when the line was received.</param>
/// <param name="Stream">Which stream the line came from.</param>
/// <param name="Line">The raw line content.</param>
/// <param name="CommandName">Name of the command that produced this line.</param>
public sealed record CommandOutput(
    DateTimeOffset Timestamp,
    OutputStream Stream,
    string Line,
    string? CommandName = null)
{
    /// <summary>
    /// The factories stamp DateTimeOffset.Now, the local clock with its offset, not UTC. Info,
    /// Warning and Error mark lines the host emits itself, while Stdout and Stderr carry process
    /// output.
    /// </summary>
    public static CommandOutput Info(string line, string? commandName = null) =>
        new(DateTimeOffset.Now, OutputStream.Info, line, commandName);

    public static CommandOutput Warning(string line, string? commandName = null) =>
        new(DateTimeOffset.Now, OutputStream.Warning, line, commandName);

    public static CommandOutput Error(string line, string? commandName = null) =>
        new(DateTimeOffset.Now, OutputStream.Error, line, commandName);

    public static CommandOutput Stdout(string line, string? commandName = null) =>
        new(DateTimeOffset.Now, OutputStream.Stdout, line, commandName);

    public static CommandOutput Stderr(string line, string? commandName = null) =>
        new(DateTimeOffset.Now, OutputStream.Stderr, line, commandName);
}
