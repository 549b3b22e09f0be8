/*
 * Describes one deployable component of a project: its kind, entry assembly pattern, service name,
 * listen URLs, health path and sort position. IsService is derived from Kind on each read and is
 * left out of JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace Belrotec.LogiMaster.Deploy.Projects;

public class ComponentDefinition
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public ComponentKind Kind { get; set; }

    /// <summary>入口程序集的匹配模式，可含 * 通配符。</summary>
    public string? EntryDllPattern { get; set; }

    [JsonIgnore]
    public bool IsService => ComponentConventions.IsService(Kind);

    /// <summary>注册为服务时的服务名。</summary>
    public string? ServiceName { get; set; }

    /// <summary>写回配置文件的监听地址，例如 http://0.0.0.0:5031。</summary>
    public string? Urls { get; set; }

    /// <summary>激活后对应的健康检查相对地址。</summary>
    public string? HealthPath { get; set; }

    /// <summary>
    /// Order is the primary sort key in Project.OrderedComponents; components with equal Order fall
    /// back to Name.
    /// </summary>
    public int Order { get; set; }
}
