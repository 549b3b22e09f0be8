/*
 * Contract for one deploy step: ExecuteAsync does the work and reports failure by throwing, while
 * CompensateAsync and IsCompensable fall back, through default interface members, to a no-op and
 * false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Commands;

/// <summary>部署步骤命令接口。失败应抛出异常，由编排器处理补偿与提示。</summary>
public interface IDeployCommand
{
    string Name { get; }

    Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken);

    Task CompensateAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
        => Task.CompletedTask;

    bool IsCompensable => false;
}
