namespace Belrotec.LogiMaster.Deploy.Projects;

/// <summary>项目、服务器与组件的维护（本地 JSON 项目库）。每次修改都返回整份最新项目。</summary>
public interface IProjectAppService
{
    Task<List<ProjectDto>> GetListAsync();
    Task<ProjectDto> GetAsync(Guid id);
    Task<ProjectDto> CreateAsync(CreateProjectInput input);
    Task<ProjectDto> UpdateAsync(Guid id, UpdateProjectInput input);
    Task DeleteAsync(Guid id);
    Task<ProjectDto> SaveComponentAsync(Guid id, SaveComponentInput input);
    Task<ProjectDto> RemoveComponentAsync(Guid id, Guid componentId);
    Task<ProjectDto> SaveServerAsync(Guid id, SaveServerInput input);
    Task<ProjectDto> RemoveServerAsync(Guid id, Guid serverId);
}

public class ProjectDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public ProjectDeploySettingsDto Settings { get; set; } = new();
    /// <summary>In deploy order (Order, then Name).</summary>
    public List<ComponentDto> Components { get; set; } = new();
    public List<ServerDto> Servers { get; set; } = new();
}

/// <summary>Read back and sent again on update, where the floors (retention ≥ 1, health ≥ 5 s, migrator ≥ 1 min) apply.</summary>
public class ProjectDeploySettingsDto
{
    public int RetentionCount { get; set; }
    public int HealthTimeoutSeconds { get; set; }
    public int MigratorTimeoutMinutes { get; set; }
    public bool BackupBeforeMigrate { get; set; }
}

public class ComponentDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ComponentKind Kind { get; set; }
    public string? EntryDllPattern { get; set; }
    public bool IsService { get; set; }
    public string? ServiceName { get; set; }
    public string? Urls { get; set; }
    public string? HealthPath { get; set; }
    public int Order { get; set; }
}

/// <summary>A server as stored, except ServiceHost and AppSettingsName, which show the effective values.</summary>
public class ServerDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public OsFamily Os { get; set; }
    public ChannelKind Channel { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string UserName { get; set; } = string.Empty;
    public AuthKind Auth { get; set; }
    public string? Password { get; set; }
    public string? PrivateKeyPath { get; set; }
    public string? PrivateKeyPassphrase { get; set; }
    public string DeployRoot { get; set; } = string.Empty;
    public bool UseSudo { get; set; }
    public ServiceHostKind ServiceHost { get; set; }
    public string AppSettingsName { get; set; } = string.Empty;
    public List<ServerPrerequisiteDto> Prerequisites { get; set; } = new();
    /// <summary>The configured kinds joined with ", ".</summary>
    public string PrerequisiteSummary { get; set; } = string.Empty;
    public Dictionary<string, string> ComponentUrls { get; set; } = new();
    public Dictionary<Prerequisite, string> Containers { get; set; } = new();
}

/// <summary>One prerequisite of a server: install location and/or the endpoint and credentials of a service.</summary>
public class ServerPrerequisiteDto
{
    public Prerequisite Kind { get; set; }
    public string? InstallDir { get; set; }
    public string? Version { get; set; }
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? User { get; set; }
    public string? Password { get; set; }
    public string? Database { get; set; }
}

public class CreateProjectInput
{
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public class UpdateProjectInput
{
    public string DisplayName { get; set; } = string.Empty;
    public ProjectDeploySettingsDto Settings { get; set; } = new();
}

/// <summary>A null Id adds a component; blank optional texts are stored as null.</summary>
public class SaveComponentInput
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ComponentKind Kind { get; set; }
    public string? EntryDllPattern { get; set; }
    public string? ServiceName { get; set; }
    public string? Urls { get; set; }
    public string? HealthPath { get; set; }
    public int Order { get; set; }
}

/// <summary>The server editor's form values; a null Id adds a server. Also used unsaved for connection tests.</summary>
public class SaveServerInput
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public OsFamily Os { get; set; }
    public ChannelKind Channel { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string UserName { get; set; } = string.Empty;
    public AuthKind Auth { get; set; }
    public string? Password { get; set; }
    public string? PrivateKeyPath { get; set; }
    public string? PrivateKeyPassphrase { get; set; }
    public string DeployRoot { get; set; } = string.Empty;
    public bool UseSudo { get; set; }
    /// <summary>Used only for Linux servers; others always get Native.</summary>
    public ServiceHostKind ServiceHost { get; set; }
    public string? AppSettingsName { get; set; }
    /// <summary>Only the first entry per kind is kept.</summary>
    public List<ServerPrerequisiteDto> Prerequisites { get; set; } = new();
    public Dictionary<string, string> ComponentUrls { get; set; } = new();
    public Dictionary<Prerequisite, string> Containers { get; set; } = new();
}
