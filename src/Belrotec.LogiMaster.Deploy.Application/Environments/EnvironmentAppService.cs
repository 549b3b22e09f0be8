/*
 * Checks deployment servers: connection tests, single prerequisite service checks, and full
 * prerequisite probes. Connection tests and probes run a ProbePipelineBuilder pipeline through
 * RunOnServerAsync and read their results from CommandContext items such as "OsInfo".
 * CheckServiceAsync instead opens a channel and calls ExternalServiceChecker directly. Server
 * settings come either from a saved server found by id or from unsaved form input mapped by
 * ServerInputMapper. ToOsInfoDto is the one mapping from the context's OsInfo shared by the
 * connection tests and ProbeAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Probes;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Environments;

/// <summary>
/// Environment app service — server connectivity and prerequisite probes.
/// </summary>
public class EnvironmentAppService : DeployAppServiceBase, IEnvironmentAppService
{
    private readonly ProbePipelineBuilder _probePipelineBuilder;
    private readonly ExternalServiceChecker _checker;

    public EnvironmentAppService(ProbePipelineBuilder probePipelineBuilder, ExternalServiceChecker checker)
    {
        _probePipelineBuilder = probePipelineBuilder;
        _checker = checker;
    }

    /// <summary>Test connection to a deployment server.</summary>
    public virtual async Task<OsInfoDto> TestConnectionAsync(
        Guid projectId,
        Guid serverId,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);

        // A connection test passes EnsureLayout = false, whereas ProbeAsync passes true.
        var (context, result, _) = await RunOnServerAsync(
            project, server, "test-connection",
            ctx => _probePipelineBuilder.Build(new ProbeRequest { EnsureLayout = false }, ctx),
            progress, cancellationToken);

        // A failed test is not returned as a DTO; the pipeline's Error is thrown to the caller
        // instead.
        if (!result.IsSuccess)
            throw result.Error!;

        return ToOsInfoDto(context);
    }

    /// <summary>Test connection using the unsaved (in-memory) form values.</summary>
    public virtual async Task<OsInfoDto> TestConnectionAsync(
        Guid projectId,
        SaveServerInput server,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        // The server comes from form values mapped to an entity, while the project is still loaded
        // by id.
        var entity = ServerInputMapper.ToEntity(server);

        var (context, result, _) = await RunOnServerAsync(
            project, entity, "test-connection",
            ctx => _probePipelineBuilder.Build(new ProbeRequest { EnsureLayout = false }, ctx),
            progress, cancellationToken);

        if (!result.IsSuccess)
            throw result.Error!;

        return ToOsInfoDto(context);
    }

    /// <summary>Check a prerequisite service: network reachability, authentication and version.</summary>
    public virtual async Task<ServiceCheckDto> CheckServiceAsync(
        Guid projectId,
        SaveServerInput server,
        ServerPrerequisiteDto prerequisite,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var entity = ServerInputMapper.ToEntity(server);
        var kind = prerequisite.Kind;
        // The DTO is copied into a ServerPrerequisite and WithDefaults is applied before checking.
        // The reported Endpoint uses the resulting Host and Port, so Host "db1" with Port 1234
        // gives "db1:1234".
        var pre = new ServerPrerequisite
        {
            Kind = kind,
            InstallDir = prerequisite.InstallDir,
            Host = prerequisite.Host,
            Port = prerequisite.Port,
            User = prerequisite.User,
            Password = prerequisite.Password,
            Database = prerequisite.Database
        }.WithDefaults();

        var checkResult = await WithChannelAsync(project, entity,
            ctx => _checker.CheckAsync(ctx, kind, pre, cancellationToken),
            cancellationToken);

        var dto = new ServiceCheckDto
        {
            Prerequisite = kind,
            Endpoint = $"{pre.Host}:{pre.Port}",
            IsReachable = checkResult.IsReachable,
            IsAuthenticated = checkResult.IsAuthenticated,
            Version = checkResult.Version,
            Detail = checkResult.Detail
        };

        // Info is reported when the service is reachable and IsAuthenticated is not false, so a
        // null authentication result still counts as Info. An unreachable service or a false
        // authentication result is reported as Warning.
        progress?.Report(checkResult.IsReachable && checkResult.IsAuthenticated != false
            ? CommandOutput.Info($"{kind}: {checkResult.Detail}", "Check")
            : CommandOutput.Warning($"{kind}: {checkResult.Detail}", "Check"));
        return dto;
    }

    /// <summary>Probe a server's prerequisites.</summary>
    public virtual async Task<ProbeMatrixDto> ProbeAsync(
        Guid projectId,
        Guid serverId,
        ProbeInput input,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);

        // An empty request list falls back to every prerequisite kind configured on the server.
        var prerequisites = input.Prerequisites.Count > 0
            ? input.Prerequisites
            : server.Prerequisites.Select(p => p.Kind).ToList();

        var (context, result, _) = await RunOnServerAsync(
            project, server, "probe",
            ctx => _probePipelineBuilder.Build(new ProbeRequest
            {
                Prerequisites = prerequisites,
                EnsureLayout = true
            }, ctx),
            progress, cancellationToken);

        // The DTO is filled even when the pipeline failed, so whatever items the run stored are
        // still reported. DiskFreeBytes is set only when that item is a boxed long.
        var dto = new ProbeMatrixDto { IsSuccess = result.IsSuccess, Error = result.ErrorMessage };
        dto.DiskFreeBytes = context.Items.TryGetValue("DiskFreeBytes", out var disk) && disk is long l ? l : null;

        // Os is mapped only when "OsInfo" is present, since ToOsInfoDto reads that item with
        // Require.
        if (context.Items.ContainsKey("OsInfo"))
        {
            dto.Os = ToOsInfoDto(context);
        }

        // Results keep the order of the prerequisites list. A kind with no ProbeResult in the
        // context is skipped, so a run that stops early yields a partial list.
        dto.Results = prerequisites
            .Select(p => context.Get<ProbeResult>(ContextKeys.Probe(p)))
            .Where(r => r != null)
            .Select(r => new ProbeResultDto
            {
                Prerequisite = r!.Prerequisite,
                Status = r.Status,
                Version = r.Version,
                Detail = r.Detail,
                InstallPath = r.InstallPath
            })
            .ToList();

        return dto;
    }

    /// <summary>
    /// Maps the context's required "OsInfo" item field by field into an OsInfoDto. ClockSkewSeconds
    /// is taken only from a boxed double; any other stored type or a missing item gives null.
    /// </summary>
    protected virtual OsInfoDto ToOsInfoDto(CommandContext context)
    {
        var os = context.Require<OsInfo>("OsInfo");
        var dto = new OsInfoDto
        {
            Family = os.Family,
            Name = os.Name,
            Version = os.Version,
            Arch = os.Arch,
            Hostname = os.Hostname,
            User = os.User,
            IsAdmin = os.IsAdmin,
            Glibc = os.Glibc,
            ServerTime = os.ServerTime
        };
        dto.ClockSkewSeconds = context.Items.TryGetValue("ClockSkewSeconds", out var skew) && skew is double d ? d : null;
        return dto;
    }
}
