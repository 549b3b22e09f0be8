using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Pointers;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 激活段之前的回退点：执行时什么也不做；激活段失败时由 <see cref="Pipeline"/> 的补偿调用，
/// 把本轮切过指针的组件倒序退回各自的 <see cref="ComponentDeployment.PreviousStamp"/>（服务先停再切回），
/// 然后把本轮停过、服务器上已有版本的服务按计划顺序在指针所指的版本上重新起来，让服务器回到部署前的样子。
/// 还没有任何版本的服务（首次部署）保持失败步骤留下的样子；失败版本的目录与 failed 记录都留着。
/// </summary>
public class RollbackCommand(IServiceManagerResolver services, ICurrentPointerResolver pointers) : DeployCommandBase
{
    public override string Name => "Rollback";

    public override bool IsCompensable => true;

    public override Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public override async Task CompensateAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // The patch plan exists only once ResolvePatchTargets ran, so the plan is read at this point.
        var plan = context.Get<DeployPlan>(DeployContextKeys.Plan);
        var pointer = pointers.Get(context.Platform.Family);
        foreach (var c in plan?.Components.Where(c => c.IsSwitched && c.PreviousStamp is not null).Reverse() ?? [])
        {
            progress.Report(CommandOutput.Info($"{c.Name}: {plan!.Stamp} → {c.PreviousStamp}", Name));
            if (c.IsService)
            {
                await new StopServiceCommand(services, c).ExecuteAsync(context, progress, cancellationToken);
            }

            await pointer.SwitchAsync(context, c.Name, c.PreviousStamp!, progress, cancellationToken);
        }

        // Activation stopped every service of the plan; each one with a version on the server runs again.
        foreach (var c in plan?.Services ?? [])
        {
            if (c.IsSwitched ? c.PreviousStamp is not null : (await pointer.ReadAsync(context, c.Name, cancellationToken))?.Current is not null)
            {
                await new StartServiceCommand(services, c).ExecuteAsync(context, progress, cancellationToken);
            }
        }
    }
}
