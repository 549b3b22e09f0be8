/*
 * Stops one component's service through the service manager chosen for the context, allowing it 60
 * seconds. The service name comes from a definition built as in the start step, with an absent
 * entry dll replaced by an empty string. This method returns the manager's task unchanged, so how
 * a stop failure is handled is left to StopAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 停止一个组件的服务。停止失败只记录而不中止：新版本已经解开在旁边，
/// 切换之后把服务起来，失败会自己浮出来。若把"停不下来"当成失败，
/// 一次平常的部署就会因为一个本来就没在运行的服务而中止。
/// </summary>
public class StopServiceCommand : DeployCommandBase
{
    private readonly IServiceManagerResolver _services;
    private readonly ComponentDeployment _component;

    public StopServiceCommand(IServiceManagerResolver services, ComponentDeployment component)
    {
        _services = services;
        _component = component;
    }

    public override string Name => "StopService:" + _component.Name;

    public override Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var definition = ServiceDefinitionFactory.Create(context, _component.Definition, _component.EntryDll ?? "");
        return _services.Get(context).StopAsync(
            context, definition.ServiceName, TimeSpan.FromSeconds(60), progress, cancellationToken);
    }
}
