/*
 * Settings for one deployment target: how to reach it, where to deploy, and its prerequisites, URL
 * overrides and container names. The JsonIgnore properties are derived from the stored ones and
 * fall back to fixed defaults when a value is blank or missing. This way callers get a usable
 * value even when a setting is unset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Belrotec.LogiMaster.Deploy.Projects;

/// <summary>项目下的一台服务器，含前置环境与组件/容器名。</summary>
public class ServerEntry
{
    public System.Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>操作系统（必填）。</summary>
    public OsFamily Os { get; set; }

    /// <summary>
    /// With the Ssh channel, ValidateServer requires a non-blank Host.
    /// </summary>
    public ChannelKind Channel { get; set; } = ChannelKind.Ssh;

    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// 22 is the standard SSH port.
    /// </summary>
    public int Port { get; set; } = 22;

    public string UserName { get; set; } = string.Empty;

    public AuthKind Auth { get; set; }

    public string? Password { get; set; }

    public string? PrivateKeyPath { get; set; }

    public string? PrivateKeyPassphrase { get; set; }

    /// <summary>
    /// ExternalServiceChecker elevates only when this flag is set and the platform family is Linux.
    /// </summary>
    public bool UseSudo { get; set; }

    /// <summary>
    /// ValidateServer trims this value, turns backslashes into slashes and drops trailing slashes
    /// before checking it.
    /// </summary>
    public string DeployRoot { get; set; } = string.Empty;

    /// <summary>服务主机框架。</summary>
    public ServiceHostKind ServiceHost { get; set; } = ServiceHostKind.Native;

    /// <summary>实际生效的服务主机框架（仅 Linux 取配置值，否则为 Native）。</summary>
    [JsonIgnore]
    public ServiceHostKind EffectiveServiceHost => Os == OsFamily.Linux ? ServiceHost : ServiceHostKind.Native;

    /// <summary>托管服务运行账号；空 → root。</summary>
    [JsonIgnore]
    public string RunAsUser => !string.IsNullOrWhiteSpace(UserName) ? UserName.Trim() : "root";

    /// <summary>站点 appsettings 名（无扩展），为空 → Production。</summary>
    public string? AppSettingsName { get; set; }

    /// <summary>未设置时有效值为 <c>Production</c>；去空格。</summary>
    [JsonIgnore]
    public string EffectiveAppSettingsName =>
        !string.IsNullOrWhiteSpace(AppSettingsName) ? AppSettingsName.Trim() : "Production";

    /// <summary>是否启用了非 Production 的站点配置。</summary>
    [JsonIgnore]
    public bool HasSiteAppSettings =>
        !string.Equals(EffectiveAppSettingsName, "Production", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>本服务器的组件 URL 覆盖（组件名 → Urls）。为空则用组件级默认。</summary>
    public Dictionary<string, string> ComponentUrls { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>本服务器的前置环境配置。</summary>
    public List<ServerPrerequisite> Prerequisites { get; set; } = new();

    /// <summary>数据库/缓存容器名。缺省由平台按 <see cref="DefaultContainerName"/> 推导。</summary>
    public Dictionary<Prerequisite, string> Containers { get; set; } = new();

    /// <summary>
    /// Returns the first configured entry of that kind; later entries of the same kind are ignored.
    /// </summary>
    public ServerPrerequisite? FindPrerequisite(Prerequisite kind) =>
        Prerequisites.FirstOrDefault(p => p.Kind == kind);

    /// <summary>取某前置的生效值：有配置则补齐默认端口/用户名，否则给出权威默认。</summary>
    public ServerPrerequisite GetPrerequisite(Prerequisite kind) =>
        FindPrerequisite(kind)?.WithDefaults() ?? ServerPrerequisite.DefaultFor(kind);

    /// <summary>
    /// Major.minor of the configured .NET runtime prerequisite; for example, '8.0.11' gives 8.0.
    /// </summary>
    [JsonIgnore]
    public System.Version RequiredRuntimeVersion
    {
        get
        {
            // A value that does not parse, such as '8' or an empty version, falls back to 9.0.
            var version = System.Version.TryParse(GetPrerequisite(Prerequisite.DotnetRuntime).Version, out var v)
                ? v
                : System.Version.Parse("9.0");
            // Build and revision parts are dropped, and Max keeps the minor from going below zero.
            return new System.Version(version.Major, System.Math.Max(0, version.Minor));
        }
    }

    /// <summary>启用的数据库/缓存类前置环境（已补齐默认值）。</summary>
    [JsonIgnore]
    public IEnumerable<ServerPrerequisite> DatabasePrerequisites =>
        Prerequisites.Where(p => ServerPrerequisite.HasEndpoint(p.Kind)).Select(p => p.WithDefaults());

    /// <summary>该组件在本服务器上的 URL：本服务器覆盖优先，否则组件级默认。</summary>
    public string EffectiveUrls(ComponentDefinition component) =>
        ComponentUrls.TryGetValue(component.Name, out var u) && !string.IsNullOrWhiteSpace(u) ? u : component.Urls ?? string.Empty;

    /// <summary>数据库/缓存前置的容器名：有覆盖走覆盖，否则按前置类型推导。</summary>
    public string ContainerName(Prerequisite prerequisite) =>
        Containers.TryGetValue(prerequisite, out var n) && !string.IsNullOrWhiteSpace(n)
            ? n
            : DefaultContainerName(prerequisite);

    /// <summary>数据库/缓存在平台上的默认容器名。</summary>
    public static string DefaultContainerName(Prerequisite prerequisite) => prerequisite switch
    {
        Prerequisite.PostgreSql => "logimaster-postgres",
        Prerequisite.MySql => "logimaster-mysql",
        Prerequisite.Redis => "logimaster-redis",
        _ => "logimaster-" + prerequisite.ToString().ToLowerInvariant(),
    };
}
