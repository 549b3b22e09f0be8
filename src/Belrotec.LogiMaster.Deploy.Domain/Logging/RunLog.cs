/*
 * Base for a run log that is itself a progress sink, so it can wrap an existing consumer
 * transparently.
 */
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Logging;

/// <summary>
/// 一次运行的运行日志。它把命令输出写入日志文件，再原样
/// 转发给原有的进度消费者。
/// </summary>
public abstract class RunLog : IProgress<CommandOutput>, IDisposable
{
    public abstract string FilePath { get; }

    protected abstract void Write(CommandOutput value);

    public void Report(CommandOutput value)
    {
        // Writing happens first, so the file already holds each output before the wrapped consumer
        // sees it.
        Write(value);
        Inner?.Report(value);
    }

    protected RunLog(IProgress<CommandOutput>? inner)
    {
        Inner = inner;
    }

    protected IProgress<CommandOutput>? Inner { get; }

    public abstract void Dispose();
}
