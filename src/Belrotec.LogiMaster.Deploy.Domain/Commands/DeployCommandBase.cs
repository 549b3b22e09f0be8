/*
 * Abstract base for deploy step commands: subclasses supply Name and ExecuteAsync, and
 * compensation defaults to a completed no-op with IsCompensable false. RunScriptAsync is the
 * shared way to run a shell script through the context's channel. It returns the ShellResult so
 * callers can read its output. When throwOnError is true, an unsuccessful result raises
 * ChannelCommandFailedException carrying the exit code and the command Name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Commands;

/// <summary>命令基类：统一执行 Shell 并在失败时抛出 ChannelCommandFailedException。</summary>
public abstract class DeployCommandBase : IDeployCommand
{
    public abstract string Name { get; }

    public abstract Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken);

    public virtual Task CompensateAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public virtual bool IsCompensable => false;

    protected virtual async Task<ShellResult> RunScriptAsync(
        CommandContext context,
        string script,
        IProgress<CommandOutput> progress,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null,
        bool useElevation = false,
        bool throwOnError = true)
    {
        // Elevation is requested only when the caller asks for it and the server entry has UseSudo
        // set, so the same command runs unelevated on servers without sudo.
        var request = new ShellRequest(script, timeout, useElevation && context.Server.UseSudo, Name);
        var result = await context.Channel.RunAsync(request, progress, cancellationToken);
        if (throwOnError && !result.IsSuccess)
        {
            throw new ChannelCommandFailedException(result.ExitCode, Name);
        }

        return result;
    }
}
