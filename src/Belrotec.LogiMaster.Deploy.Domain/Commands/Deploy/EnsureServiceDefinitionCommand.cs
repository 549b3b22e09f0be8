/*
 * Builds the component's service definition from the context, the component definition and its
 * entry dll. It then hands that definition to the service manager chosen for the context, which
 * brings the service in line with it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 保证服务的定义与本次要求一致——这一步吸收掉了原项目的
/// <c>GetPipeline_UpdateService</c> / <c>GetPipeline_UpdateServiceWithTimezone</c>。
/// 放在部署里，而不是初始化里：组件是分开部署的，等到某个组件第一次需要时才确认，
/// 比要求操作者先把所有组件都初始化一遍稳健得多。
/// </summary>
public class EnsureServiceDefinitionCommand : DeployCommandBase
{
    private readonly IServiceManagerResolver _services;
    private readonly ComponentDeployment _component;

    public EnsureServiceDefinitionCommand(IServiceManagerResolver services, ComponentDeployment component)
    {
        _services = services;
        _component = component;
    }

    public override string Name => "EnsureService:" + _component.Name;

    public override Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Without an entry dll no definition can be built, so the step warns and completes instead
        // of failing the deployment.
        if (string.IsNullOrEmpty(_component.EntryDll))
        {
            progress.Report(CommandOutput.Warning(
                $"不知道 {_component.Name} 的入口 dll，跳过服务定义更新", Name));
            return Task.CompletedTask;
        }

        var definition = ServiceDefinitionFactory.Create(
            context, _component.Definition, _component.EntryDll);
        // The manager's task is returned directly, so its failures reach the caller unchanged.
        return _services.Get(context).EnsureDefinitionAsync(context, definition, progress, cancellationToken);
    }
}
