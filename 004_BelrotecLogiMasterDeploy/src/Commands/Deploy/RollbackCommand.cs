using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Pointers;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 激活段之前的回退点：执行时什么也不做；激活段失败时由 <see cref="Pipeline"/> 的补偿调用，
/// 把本轮切过指针的组件倒序退回各自的 <see cref="ComponentDeployment.PreviousStamp"/>——服务组件
/// 先停、切回、再起，让上一版重新对外服务。没有上一版的组件保持失败步骤留下的样子；失败版本的
/// 目录与 failed 记录都留着。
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
        foreach (var c in plan?.Components.Where(c => c.IsSwitched && c.PreviousStamp is not null).Reverse() ?? [])
        {
            progress.Report(CommandOutput.Info($"{c.Name}: {plan!.Stamp} → {c.PreviousStamp}", Name));
            if (c.IsService)
            {
                await new StopServiceCommand(services, c).ExecuteAsync(context, progress, cancellationToken);
            }

            await pointers.Get(context.Platform.Family).SwitchAsync(context, c.Name, c.PreviousStamp!, progress, cancellationToken);
            if (c.IsService)
            {
                await new StartServiceCommand(services, c).ExecuteAsync(context, progress, cancellationToken);
            }
        }
    }
}
