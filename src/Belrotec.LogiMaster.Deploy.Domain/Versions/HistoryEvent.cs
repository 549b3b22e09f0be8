using System;

namespace Belrotec.LogiMaster.Deploy.Versions;

/// <summary>
/// One line of the project's <c>history.jsonl</c> on the target: what was done, to which component
/// and version, by whom, and how it ended.
/// </summary>
public class HistoryEvent
{
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;

    public string Operation { get; set; } = string.Empty;

    public string? Component { get; set; }

    public string? Stamp { get; set; }

    public string? Previous { get; set; }

    public double? DurationSeconds { get; set; }

    /// <summary>"success" or "failed".</summary>
    public string Result { get; set; } = "success";

    public string Operator { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}
