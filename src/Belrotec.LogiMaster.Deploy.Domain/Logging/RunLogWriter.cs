using System;
using System.IO;
using System.Text;
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Logging;

/// <summary>
/// 运行日志写入器：每次运行在 <see cref="LocalPaths.LogsDirectory"/> 下建一个
/// <c>{projectCode}_{runId}_{operation}.log</c>。
/// </summary>
public class RunLogWriter : IRunLogWriter
{
    private readonly LocalPaths _paths;

    public RunLogWriter(LocalPaths paths)
    {
        _paths = paths;
    }

    public virtual RunLog Open(string projectCode, string runId, string operation, IProgress<CommandOutput>? inner)
    {
        var name = $"{projectCode}_{runId}_{operation}.log";
        // Operation labels carry component names; anything a file name cannot hold becomes '_'.
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        return new FileRunLog(Path.Combine(_paths.LogsDirectory, name), inner);
    }
}

/// <summary>
/// A run log on a local file: one line per output (time, stream, command, text), flushed at once.
/// stdout and stderr handlers report from different threads, so each line is written under a lock.
/// </summary>
public class FileRunLog : RunLog
{
    private readonly object _lock = new();
    private StreamWriter? _writer;

    public FileRunLog(string filePath, IProgress<CommandOutput>? inner)
        : base(inner)
    {
        FilePath = filePath;
        _writer = new StreamWriter(new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read), new UTF8Encoding(false))
        {
            AutoFlush = true,
        };
    }

    public override string FilePath { get; }

    protected override void Write(CommandOutput value)
    {
        lock (_lock)
        {
            // Output that arrives after the run has closed its log is only forwarded.
            _writer?.WriteLine($"{value.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{value.Stream}] [{value.CommandName ?? "-"}] {value.Line}");
        }
    }

    public override void Dispose()
    {
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
