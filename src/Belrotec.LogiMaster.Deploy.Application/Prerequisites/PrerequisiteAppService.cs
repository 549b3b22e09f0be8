/*
 * Serves two prerequisite operations for one server of a project. GetInstallPlanAsync gets the
 * matching installer from the registry and fills each installer option's default from the server's
 * stored prerequisite settings. It then lists the catalog packages for that server, puts entries
 * matching the configured version first, and flags whether each package file is already in the
 * local packages directory. InstallAsync runs the install pipeline for the chosen catalog entry
 * through RunOnServerAsync, saves the container name on success, and reads the probe result that
 * the pipeline left in the run context.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Installers;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Probes;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Prerequisites;

public class PrerequisiteAppService(
    IPrerequisiteRegistry registry,
    IPackageCatalog catalog,
    InstallPrerequisitePipelineBuilder pipelineBuilder,
    LocalPaths paths) : DeployAppServiceBase, IPrerequisiteAppService
{
    private readonly IPrerequisiteRegistry _registry = registry;
    private readonly IPackageCatalog _catalog = catalog;
    private readonly InstallPrerequisitePipelineBuilder _pipelineBuilder = pipelineBuilder;
    private readonly LocalPaths _paths = paths;

    public virtual async Task<InstallPlanDto> GetInstallPlanAsync(
        Guid projectId, Guid serverId, Prerequisite prerequisite, CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);
        var family = PlatformFor(server).Family;
        var installer = _registry.GetInstaller(prerequisite, server);

        _catalog.Reload(); // 每次查计划都重新加载
        var config = server.GetPrerequisite(prerequisite);

        // Stored settings replace the spec default only when present. ContainerName always comes
        // from the server; Port only when config.Port has a value; Password only when non-empty;
        // InstallDir only on Windows servers with a non-empty stored directory. With config.Port
        // null, a Port option keeps o.DefaultValue.
        var options = installer.OptionSpecs.Select(o => new InstallOptionDto
        {
            Key = o.Key,
            LabelKey = o.LabelKey,
            DefaultValue = o.Key switch
            {
                "ContainerName" => server.ContainerName(prerequisite),
                "Port" when config.Port is { } port => port.ToString(),
                "Password" when !string.IsNullOrEmpty(config.Password) => config.Password,
                "InstallDir" when family == OsFamily.Windows && !string.IsNullOrEmpty(config.InstallDir) => config.InstallDir,
                _ => o.DefaultValue,
            },
            IsSecret = o.IsSecret,
            IsRequired = o.IsRequired,
        }).ToList();

        return new InstallPlanDto
        {
            Prerequisite = prerequisite,
            Os = family,
            Packages = _catalog.ForServer(prerequisite, server)
                .OrderByDescending(e => !string.IsNullOrEmpty(config.Version)
                    && e.Version.StartsWith(config.Version + ".", StringComparison.Ordinal))
                .Select(e => new CatalogEntryDto
                {
                    Id = e.Id,
                    Version = e.Version,
                    FileName = e.FileName,
                    Url = e.Url,
                    IsLocallyAvailable = File.Exists(Path.Combine(_paths.PackagesDirectory, e.FileName)),
                    Notes = e.Notes,
                })
                .ToList(),
            Options = options,
        };
    }

    public virtual async Task<InstallResultDto> InstallAsync(
        Guid projectId, Guid serverId, InstallInput input,
        IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default)
    {
        var project = await GetProjectAsync(projectId, cancellationToken);
        var server = GetServer(project, serverId);

        var entry = _catalog.Get(input.CatalogId);
        var request = new InstallRequest(input.Prerequisite, entry, input.Options);
        // The run name is "install-" plus the lowercased prerequisite name. The pipeline is built
        // from the request inside the callback so that it receives the run's context.
        var (context, result, logFile) = await RunOnServerAsync(project, server,
            "install-" + input.Prerequisite.ToString().ToLowerInvariant(),
            ctx => _pipelineBuilder.Build(request, ctx),
            progress, cancellationToken);

        // 安装成功后把容器名记到服务器
        if (result.IsSuccess && input.Options.TryGetValue("ContainerName", out var name) && !string.IsNullOrWhiteSpace(name))
        {
            // Overwrites any earlier container for this prerequisite with the trimmed name. This
            // method saves the project only on this branch.
            server.Containers[input.Prerequisite] = name.Trim();
            await ProjectStore.SaveAsync(project, cancellationToken);
        }

        // The probe entry may be absent, in which case Status and Version come back null.
        // DurationSeconds is rounded to one decimal, so 12.34 s becomes 12.3.
        var probe = context.Get<ProbeResult>(ContextKeys.Probe(input.Prerequisite));
        return new InstallResultDto
        {
            IsSuccess = result.IsSuccess,
            FailedStep = result.FailedStep,
            Error = result.ErrorMessage,
            DurationSeconds = Math.Round(result.Elapsed.TotalSeconds, 1),
            RunLogFile = logFile,
            Status = probe?.Status,
            Version = probe?.Version,
        };
    }
}
