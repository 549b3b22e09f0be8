/*
 * Starts one component's service through the service manager chosen for the context. Only the
 * service name is taken from a definition built for the component, so an absent entry dll is
 * passed as an empty string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

public class StartServiceCommand : DeployCommandBase
{
    private readonly IServiceManagerResolver _services;
    private readonly ComponentDeployment _component;

    public StartServiceCommand(IServiceManagerResolver services, ComponentDeployment component)
    {
        _services = services;
        _component = component;
    }

    public override string Name => "StartService:" + _component.Name;

    public override Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var definition = ServiceDefinitionFactory.Create(context, _component.Definition, _component.EntryDll ?? "");
        return _services.Get(context).StartAsync(context, definition.ServiceName, progress, cancellationToken);
    }
}
