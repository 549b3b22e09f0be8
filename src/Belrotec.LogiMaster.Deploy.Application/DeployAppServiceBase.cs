/*
 * Shared plumbing for the deploy application services. It looks up a project and a server and
 * throws when either is missing. It picks the platform for a server, makes run ids, and offers two
 * ways to work against a server over a shell channel. Collaborators come lazily from ABP's lazy
 * service provider, so subclasses only inject their own dependencies. RunOnServerAsync opens a run
 * log, creates a channel, builds a context and runs a pipeline. WithChannelAsync creates and
 * connects a channel, then hands a context to the caller's delegate. Both dispose the channel when
 * the call returns or throws.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Logging;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.Application.Services;

namespace Belrotec.LogiMaster.Deploy;

/// <summary>业务服务层公共基类。</summary>
public abstract class DeployAppServiceBase : ApplicationService
{
    protected DeployAppServiceBase()
    {
        // Points ABP's L localizer, inherited from ApplicationService, at the deploy resource for
        // texts produced by these services.
        LocalizationResource = typeof(Localization.DeployResource);
    }

    protected IProjectStore ProjectStore => LazyServiceProvider.LazyGetRequiredService<IProjectStore>();
    protected IShellChannelFactory ChannelFactory => LazyServiceProvider.LazyGetRequiredService<IShellChannelFactory>();
    protected IPlatformResolver Platforms => LazyServiceProvider.LazyGetRequiredService<IPlatformResolver>();
    protected IRunLogWriter RunLogs => LazyServiceProvider.LazyGetRequiredService<IRunLogWriter>();
    /// <summary>
    /// Only OperatorName is read from these options here, and it is stamped onto every context
    /// built by CreateContext.
    /// </summary>
    protected DeployOptions Options => LazyServiceProvider.LazyGetRequiredService<IOptions<DeployOptions>>().Value;

    /// <summary>查找项目，不存在抛异常。</summary>
    protected virtual async Task<Project> GetProjectAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // A null result from the store becomes ProjectNotFoundException, so callers never receive
        // a null project.
        return await ProjectStore.FindAsync(id, cancellationToken) ?? throw new ProjectNotFoundException();
    }

    /// <summary>在项目中定位服务器，不存在抛异常。</summary>
    protected virtual ServerEntry GetServer(Project project, Guid serverId)
    {
        // Same rule as GetProjectAsync: a missing server id ends the call with
        // ServerNotFoundException.
        return project.FindServer(serverId) ?? throw new ServerNotFoundException();
    }

    /// <summary>按服务器目标环境解析平台实现。</summary>
    protected virtual IPlatform PlatformFor(ServerEntry server)
    {
        // For a local channel the OS of the process running this code decides the family: Windows
        // on Windows, Linux on anything else. For other channels the server's configured Os is
        // used.
        var family = server.Channel == ChannelKind.Local
            ? (OperatingSystem.IsWindows() ? OsFamily.Windows : OsFamily.Linux)
            : server.Os;
        return Platforms.Get(family);
    }

    /// <summary>生成一次执行的 RunId。</summary>
    protected virtual string NewRunId()
    {
        // Local time to the second, a dash, then the first four hex characters of a new GUID: 20
        // characters in all. Two runs in the same second differ only in those four characters.
        return DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..4];
    }

    /// <summary>
    /// 为目标服务器创建通道与上下文，执行管线构建器构造出的管线，并写操作日志。
    /// 返回执行结果、操作日志路径与本次 RunId（供审计日志关联）。
    /// </summary>
    /// <param name="cancellationToken">调用方取消令牌。</param>
    protected virtual async Task<(CommandContext Context, PipelineResult Result, string RunLogPath)> RunOnServerAsync(
        Project project,
        ServerEntry server,
        string operation,
        Func<CommandContext, Pipeline> buildPipeline,
        IProgress<CommandOutput>? progress,
        CancellationToken cancellationToken)
    {
        // One run id serves both the log file and the context, so the log and remote artifacts of
        // this run can be matched.
        var runId = NewRunId();
        using var log = RunLogs.Open(project.Code, runId, operation, progress);
        // Using declarations dispose in reverse order: the channel is disposed first, then the run
        // log. Unlike WithChannelAsync, no ConnectAsync call is made here before the pipeline
        // runs.
        await using var channel = await ChannelFactory.CreateAsync(server, cancellationToken);
        var context = CreateContext(project, server, channel, runId);
        // The builder receives the finished context, so pipeline construction can depend on its
        // platform, layout and run id.
        var pipeline = buildPipeline(context);
        var result = await pipeline.RunAsync(context, log, cancellationToken);
        // The context is returned so callers can read values that pipeline steps stored in it, as
        // VersionAppService.CleanupAsync does.
        return (context, result, log.FilePath);
    }

    /// <summary>只用通道做一次远程读取（不产生操作日志文件）。</summary>
    protected virtual async Task<T> WithChannelAsync<T>(
        Project project,
        ServerEntry server,
        Func<CommandContext, Task<T>> action,
        CancellationToken cancellationToken)
    {
        await using var channel = await ChannelFactory.CreateAsync(server, cancellationToken);
        await channel.ConnectAsync(cancellationToken);
        // The delegate's task is awaited inside the using scope, so the channel stays open until
        // the action completes.
        return await action(CreateContext(project, server, channel, NewRunId()));
    }

    /// <summary>构造命令上下文。</summary>
    protected virtual CommandContext CreateContext(Project project, ServerEntry server, IShellChannel channel, string runId)
    {
        var platform = PlatformFor(server);
        return new CommandContext
        {
            Channel = channel,
            Platform = platform,
            Project = project,
            Server = server,
            Layout = RemoteLayout.Create(platform, server.DeployRoot, project.Code),
            RunId = runId,
            Operator = Options.OperatorName
        };
    }
}
