/*
 * Turns one CommandOutput into a read-only row for the log list, copying its stream and text and
 * replacing a null command name with an empty string.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Localization;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

/// <summary>One line of the log list.</summary>
public sealed class LogLine
{
    public LogLine(CommandOutput output)
    {
        // HH is the 24-hour clock and the date is dropped, so 2:05:09 PM shows as 14:05:09.
        Time = output.Timestamp.ToString("HH:mm:ss");
        Stream = output.Stream;
        Text = output.Line;
        Command = output.CommandName ?? string.Empty;
    }

    public string Time { get; }
    public OutputStream Stream { get; }
    public string Text { get; }
    public string Command { get; }
}
