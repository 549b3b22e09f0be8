/*
 * Runs deploy commands produced by a factory at execution time, reporting each step's start and
 * end and tagging failures with the step name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>延后实例化的组合命令：执行时才按 ctx 拼出 steps 再逐个执行。</summary>
public sealed class DeferredCommand : IDeployCommand
{
    private readonly Func<CommandContext, IReadOnlyList<IDeployCommand>> _factory;

    public DeferredCommand(string name, Func<CommandContext, IReadOnlyList<IDeployCommand>> factory)
    {
        Name = name;
        _factory = factory;
    }

    public string Name { get; }

    public async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        foreach (var step in _factory(context))
        {
            progress.Report(CommandOutput.Info($"--> {step.Name}", step.Name));
            try
            {
                await step.ExecuteAsync(context, progress, cancellationToken);
            }
            catch (Exception ex) when (ex is not DeployStepException)
            {
                // Exceptions that are already wrapped pass through untouched, so nested
                // DeferredCommands keep the innermost step's name rather than the outer wrapper's.
                throw new DeployStepException(step.Name, ex);
            }

            // The exit marker is reported only when the step completed without throwing.
            progress.Report(CommandOutput.Info($"<-- {step.Name}", step.Name));
        }
    }
}
