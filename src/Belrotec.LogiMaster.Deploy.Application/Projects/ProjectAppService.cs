/*
 * Manages projects kept in ProjectStore. Every change loads the project, edits it in memory, saves
 * the whole project back and returns a freshly built DTO. Components and servers are added through
 * ProjectManager but removed here directly by id. ToDto flattens a project, its ordered components
 * and its servers into DTOs. ServerInputMapper turns incoming server input into a ServerEntry
 * before ProjectManager receives it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Belrotec.LogiMaster.Deploy.Projects;

public class ProjectAppService(ProjectManager projectManager) : DeployAppServiceBase, IProjectAppService
{
    private readonly ProjectManager _projectManager = projectManager;
    /// <summary>
    /// Maps every stored project in the order ProjectStore returns them.
    /// </summary>
    public virtual async Task<List<ProjectDto>> GetListAsync() =>
        (await ProjectStore.GetListAsync()).Select(ToDto).ToList();

    public virtual async Task<ProjectDto> GetAsync(Guid id)
    {
        return ToDto(await GetProjectAsync(id));
    }

    public virtual async Task<ProjectDto> CreateAsync(CreateProjectInput input)
    {
        // The new project is saved right after ProjectManager creates it, and the returned DTO
        // reflects that saved state.
        var project = await _projectManager.CreateAsync(input.Code, input.DisplayName);
        await ProjectStore.SaveAsync(project);
        return ToDto(project);
    }

    public virtual async Task<ProjectDto> UpdateAsync(Guid id, UpdateProjectInput input)
    {
        var project = await GetProjectAsync(id);
        // Settings are replaced as a whole, with lower bounds. RetentionCount 0 becomes 1,
        // HealthTimeoutSeconds 3 becomes 5 and MigratorTimeoutMinutes 0 becomes 1, while larger
        // values such as 30 pass through.
        project.DisplayName = input.DisplayName.Trim();
        project.Settings = new ProjectDeploySettings
        {
            RetentionCount = Math.Max(1, input.Settings.RetentionCount),
            HealthTimeoutSeconds = Math.Max(5, input.Settings.HealthTimeoutSeconds),
            MigratorTimeoutMinutes = Math.Max(1, input.Settings.MigratorTimeoutMinutes),
            BackupBeforeMigrate = input.Settings.BackupBeforeMigrate,
        };
        await ProjectStore.SaveAsync(project);
        return ToDto(project);
    }

    public virtual async Task DeleteAsync(Guid id)
    {
        // The loaded project is discarded. The lookup runs only so that whatever GetProjectAsync
        // does for an unknown id happens before the store delete.
        await GetProjectAsync(id);
        await ProjectStore.DeleteAsync(id);
    }

    public virtual async Task<ProjectDto> SaveComponentAsync(Guid id, SaveComponentInput input)
    {
        var project = await GetProjectAsync(id);
        // A missing Id reaches AddComponent as Guid.Empty. The optional text fields go through
        // Trim, so blank entries become null, while Name is stored as sent.
        var component = new ComponentDefinition
        {
            Id = input.Id ?? Guid.Empty,
            Name = input.Name,
            Kind = input.Kind,
            EntryDllPattern = Trim(input.EntryDllPattern),
            ServiceName = Trim(input.ServiceName),
            Urls = Trim(input.Urls),
            HealthPath = Trim(input.HealthPath),
            Order = input.Order,
        };
        _projectManager.AddComponent(project, component);
        await ProjectStore.SaveAsync(project);
        return ToDto(project);
    }

    public virtual async Task<ProjectDto> RemoveComponentAsync(Guid id, Guid componentId)
    {
        var project = await GetProjectAsync(id);
        // An id that matches nothing removes nothing, yet the project is still saved and returned.
        project.Components.RemoveAll(c => c.Id == componentId);
        await ProjectStore.SaveAsync(project);
        return ToDto(project);
    }

    public virtual async Task<ProjectDto> SaveServerAsync(Guid id, SaveServerInput input)
    {
        var project = await GetProjectAsync(id);
        var entity = ServerInputMapper.ToEntity(input);
        _projectManager.AddServer(project, entity);
        await ProjectStore.SaveAsync(project);
        return ToDto(project);
    }

    public virtual async Task<ProjectDto> RemoveServerAsync(Guid id, Guid serverId)
    {
        var project = await GetProjectAsync(id);
        // As with components, an unknown server id removes nothing, and the project is still
        // saved.
        project.Servers.RemoveAll(s => s.Id == serverId);
        await ProjectStore.SaveAsync(project);
        return ToDto(project);
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null and anything else is trimmed, so "  /health "
    /// gives "/health".
    /// </summary>
    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Components follow OrderedComponents rather than list order. ServiceHost and AppSettingsName
    /// come from the Effective properties instead of the raw stored values, and PrerequisiteSummary
    /// joins the kinds with ", ". The dictionaries are copied, so edits to the DTO do not reach the
    /// entity. The ComponentUrls copy uses the default comparer whatever the entity used, so
    /// lookups on it are case-sensitive.
    /// </summary>
    public static ProjectDto ToDto(Project p) => new()
    {
        Id = p.Id,
        Code = p.Code,
        DisplayName = p.DisplayName,
        Settings = new ProjectDeploySettingsDto
        {
            RetentionCount = p.Settings.RetentionCount,
            HealthTimeoutSeconds = p.Settings.HealthTimeoutSeconds,
            MigratorTimeoutMinutes = p.Settings.MigratorTimeoutMinutes,
            BackupBeforeMigrate = p.Settings.BackupBeforeMigrate,
        },
        Components = p.OrderedComponents
            .Select(c => new ComponentDto
            {
                Id = c.Id,
                Name = c.Name,
                Kind = c.Kind,
                EntryDllPattern = c.EntryDllPattern,
                IsService = c.IsService,
                ServiceName = c.ServiceName,
                Urls = c.Urls,
                HealthPath = c.HealthPath,
                Order = c.Order,
            }).ToList(),
        Servers = p.Servers.Select(s => new ServerDto
        {
            Id = s.Id,
            Name = s.Name,
            Os = s.Os,
            Channel = s.Channel,
            Host = s.Host,
            Port = s.Port,
            UserName = s.UserName,
            Auth = s.Auth,
            Password = s.Password,
            PrivateKeyPath = s.PrivateKeyPath,
            PrivateKeyPassphrase = s.PrivateKeyPassphrase,
            DeployRoot = s.DeployRoot,
            UseSudo = s.UseSudo,
            ServiceHost = s.EffectiveServiceHost,
            AppSettingsName = s.EffectiveAppSettingsName,
            Prerequisites = s.Prerequisites.Select(x => new ServerPrerequisiteDto
                {
                    Kind = x.Kind,
                    InstallDir = x.InstallDir,
                    Version = x.Version,
                    Host = x.Host,
                    Port = x.Port,
                    User = x.User,
                    Password = x.Password,
                    Database = x.Database,
                })
                .ToList(),
            PrerequisiteSummary = string.Join(", ", s.Prerequisites.Select(x => x.Kind)),
            ComponentUrls = new Dictionary<string, string>(s.ComponentUrls),
            Containers = new Dictionary<Prerequisite, string>(s.Containers),
        }).ToList(),
    };
}

/// <summary>
/// SaveServerInput DTO 落到 ServerEntry 实体。
/// </summary>
public static class ServerInputMapper
{
    /// <summary>
    /// Name, Host and UserName are trimmed, while Password, PrivateKeyPassphrase and DeployRoot are
    /// kept exactly as sent, and a missing Id becomes Guid.Empty. Prerequisite text fields other
    /// than Password go through Trim, so blank values become null.
    /// </summary>
    public static ServerEntry ToEntity(SaveServerInput input)
    {
        // Non-Linux servers always get Native, whatever ServiceHost was sent. Prerequisites
        // keep only the first entry per Kind. An empty prerequisite password becomes null, but a
        // whitespace one is kept as sent. ComponentUrls keys become case-insensitive, so "Api" and
        // "api" both in the input make the constructor throw.
        return new ServerEntry
        {
            Id = input.Id ?? Guid.Empty,
            Name = input.Name.Trim(),
            Os = input.Os,
            Channel = input.Channel,
            Host = input.Host.Trim(),
            Port = input.Port,
            UserName = input.UserName.Trim(),
            Auth = input.Auth,
            Password = input.Password,
            PrivateKeyPath = Trim(input.PrivateKeyPath),
            PrivateKeyPassphrase = input.PrivateKeyPassphrase,
            DeployRoot = input.DeployRoot,
            UseSudo = input.UseSudo,
            ServiceHost = input.Os == OsFamily.Linux ? input.ServiceHost : ServiceHostKind.Native,
            AppSettingsName = Trim(input.AppSettingsName),
            Prerequisites = input.Prerequisites.GroupBy(p => p.Kind)
                .Select(g => g.First())
                .Select(p => new ServerPrerequisite
                {
                    Kind = p.Kind,
                    InstallDir = Trim(p.InstallDir),
                    Version = Trim(p.Version),
                    Host = Trim(p.Host),
                    Port = p.Port,
                    User = Trim(p.User),
                    Password = string.IsNullOrEmpty(p.Password) ? null : p.Password,
                    Database = Trim(p.Database),
                })
                .ToList(),
            ComponentUrls = new Dictionary<string, string>(input.ComponentUrls, StringComparer.OrdinalIgnoreCase),
            Containers = new Dictionary<Prerequisite, string>(input.Containers),
        };
    }

    /// <summary>
    /// Same rule as the Trim in ProjectAppService: null or whitespace becomes null, and other text
    /// is trimmed.
    /// </summary>
    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
