/*
 * Reports, changes and tails the services of a project's components on one server. A component's
 * status combines three things. It takes the current and previous stamps from the pointer resolver
 * for the server's OS family. It takes the deploy record stored under the current stamp. For
 * service components only, it adds the state reported by the service manager. ControlAsync opens a
 * run log, runs start, stop or restart, appends a history event, then re-reads status so the
 * caller gets the state after the change. Each public method does its remote work inside a single
 * WithChannelAsync call.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Pointers;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Versions;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>
/// 服务控制应用服务：查看状态、启动/停止/重启、尾日志。
/// 状态 = 服务状态（按服务名）+ 指针 current 对应版本的部署记录。
/// </summary>
public class ServiceControlAppService : DeployAppServiceBase, IServiceControlAppService
{
    /// <summary>
    /// _services picks the service manager for a context. _pointers picks the current-pointer
    /// reader by OS family. _versions reads deploy records and appends history.
    /// </summary>
    private readonly IServiceManagerResolver _services;
    private readonly ICurrentPointerResolver _pointers;
    private readonly IRemoteVersionStore _versions;

    public ServiceControlAppService(
        IServiceManagerResolver services,
        ICurrentPointerResolver pointers,
        IRemoteVersionStore versions)
    {
        _services = services;
        _pointers = pointers;
        _versions = versions;
    }

    /// <inheritdoc />
    public virtual async Task<List<ComponentServiceStatusDto>> GetStatusAsync(
        Guid projectId,
        Guid serverId,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);
        return await WithChannelAsync(project, server, async ctx =>
        {
            var list = new List<ComponentServiceStatusDto>();
            // Components are read one after another, in OrderedComponents order, over the same
            // channel.
            foreach (var component in project.OrderedComponents)
                list.Add(await ReadStatusAsync(ctx, component, cancellationToken));
            return list;
        }, cancellationToken);
    }

    /// <inheritdoc />
    public virtual async Task<ComponentServiceStatusDto> ControlAsync(
        Guid projectId,
        Guid serverId,
        Guid componentId,
        ServiceOperation operation,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);
        // An unknown component id fails before any channel or run log is created.
        var component = project.FindComponent(componentId) ?? throw new ProjectNoComponentException();
        // The log is named after the lowercased operation, such as "restart". It is opened before
        // the channel and disposed only after WithChannelAsync returns.
        using var log = RunLogs.Open(project.Code, NewRunId(), operation.ToString().ToLowerInvariant(), progress);
        return await WithChannelAsync(project, server, async ctx =>
        {
            var manager = _services.Get(ctx);
            // Built with an empty entry DLL; only ServiceName is used from it here.
            var definition = ServiceDefinitionFactory.Create(ctx, component, string.Empty);
            // A value outside the three cases skips the service call, but the history event below
            // is still appended.
            switch (operation)
            {
                case ServiceOperation.Start:
                    await manager.StartAsync(ctx, definition.ServiceName, log, cancellationToken);
                    break;
                case ServiceOperation.Stop:
                    // Stop is given up to 60 seconds.
                    await manager.StopAsync(ctx, definition.ServiceName, TimeSpan.FromSeconds(60), log, cancellationToken);
                    break;
                case ServiceOperation.Restart:
                    await manager.RestartAsync(ctx, definition.ServiceName, log, cancellationToken);
                    break;
            }
            // One history event per control call records the lowercased operation, the component
            // and the operator from DeployOptions.
            await _versions.AppendHistoryAsync(ctx, new HistoryEvent
            {
                Operation = operation.ToString().ToLowerInvariant(),
                Component = component.Name,
                Operator = ctx.Operator
            }, cancellationToken);
            // Status is read over the same channel after the operation, so it reflects the service
            // as the manager now reports it.
            return await ReadStatusAsync(ctx, component, cancellationToken);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public virtual async Task<string> TailLogAsync(Guid projectId, Guid serverId, Guid componentId, int lines, CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);
        var component = project.FindComponent(componentId) ?? throw new ProjectNoComponentException();
        return await WithChannelAsync(project, server, ctx =>
        {
            var definition = ServiceDefinitionFactory.Create(ctx, component, string.Empty);
            // The requested line count is clamped to 10..5000: 3 becomes 10, 20000 becomes 5000.
            // The manager's task is returned directly, and WithChannelAsync awaits it.
            return _services.Get(ctx).TailLogAsync(ctx, definition.ServiceName, component.Name, Math.Clamp(lines, 10, 5000), cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// 读取一个组件的状态：服务名 + 服务状态 + 指针 current 对应的版本记录 status。
    /// </summary>
    protected virtual async Task<ComponentServiceStatusDto> ReadStatusAsync(CommandContext ctx, ComponentDefinition component, CancellationToken cancellationToken)
    {
        // The pointer reader is chosen by the platform family resolved for this server, so local
        // and remote servers can use different readers.
        var pointer = await _pointers.Get(ctx.Platform.Family).ReadAsync(ctx, component.Name, cancellationToken);
        // The deploy record is only fetched when a current stamp exists. Otherwise record,
        // EntryDll and CurrentStatus stay null.
        var record = pointer.Current is not null ? await _versions.ReadDeployRecordAsync(ctx, component.Name, pointer.Current, cancellationToken) : null;
        var entryDll = record?.EntryDll;
        var dto = new ComponentServiceStatusDto
        {
            ComponentId = component.Id,
            Name = component.Name,
            Kind = component.Kind,
            IsService = component.IsService,
            CurrentStamp = pointer.Current,
            PreviousStamp = pointer.Previous,
            EntryDll = entryDll,
            CurrentStatus = record?.Status,
            State = ServiceState.NotInstalled
        };
        if (component.IsService)
        {
            // Here the service name is derived with the recorded entry DLL, or an empty string
            // when there is no record.
            var definition = ServiceDefinitionFactory.Create(ctx, component, entryDll ?? string.Empty);
            dto.ServiceName = definition.ServiceName;
            var status = await _services.Get(ctx).GetStatusAsync(ctx, definition.ServiceName, cancellationToken);
            dto.State = status.State;
            dto.Detail = status.Detail;
        }
        return dto;
    }
}
