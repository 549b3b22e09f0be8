/*
 * Repoints one component's current pointer to the plan's stamp, using the pointer implementation
 * chosen by OS family.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Pointers;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 把 <c>current</c> 指向这次解开的那份。这是整套部署里唯一一步需要运行的服务
/// 停下来的事——而它只是重命名一个指针。
/// </summary>
public class SwitchPointerCommand : DeployCommandBase
{
    private readonly ICurrentPointerResolver _pointers;
    private readonly ComponentDeployment _component;

    public SwitchPointerCommand(ICurrentPointerResolver pointers, ComponentDeployment component)
    {
        _pointers = pointers;
        _component = component;
    }

    public override string Name => "SwitchPointer:" + _component.Name;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var plan = context.Require<DeployPlan>(DeployContextKeys.Plan);
        var pointer = _pointers.Get(context.Platform.Family);

        // 记下切换前指向的那一份。
        _component.PreviousStamp = (await pointer.ReadAsync(context, _component.Name, cancellationToken)).Current;

        await pointer.SwitchAsync(context, _component.Name, plan.Stamp, progress, cancellationToken);
        _component.IsSwitched = true;
    }
}
