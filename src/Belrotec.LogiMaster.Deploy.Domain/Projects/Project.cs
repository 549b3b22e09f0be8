/*
 * Holds a deploy project: its code and display name, deploy settings, component definitions and
 * target servers, with lookups by id or name. Callers such as the log listing walk components
 * through OrderedComponents, not the raw list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Belrotec.LogiMaster.Deploy.Projects;

public class Project
{
    /// <summary>
    /// New instances start at this version; a SchemaVersion value that is set afterwards, for
    /// example from stored JSON, replaces it.
    /// </summary>
    public const int CurrentSchemaVersion = 4;

    public Guid Id { get; set; }

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public string Code { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public ProjectDeploySettings Settings { get; set; } = new();

    public List<ComponentDefinition> Components { get; set; } = [];

    public List<ServerEntry> Servers { get; set; } = [];

    public Project()
    {
    }

    public Project(Guid id, string code, string displayName)
    {
        Id = id;
        Code = code;
        DisplayName = displayName;
    }

    /// <summary>
    /// Returns the first server with a matching id, or null when none matches.
    /// </summary>
    public ServerEntry? FindServer(Guid serverId) => Servers.FirstOrDefault(s => s.Id == serverId);

    public ComponentDefinition? FindComponent(Guid componentId) =>
        Components.FirstOrDefault(c => c.Id == componentId);

    /// <summary>
    /// Name matching ignores case, so "Api" and "api" count as the same component and the first one
    /// in the list wins.
    /// </summary>
    public ComponentDefinition? FindComponent(string name) =>
        Components.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Re-sorted on every enumeration and not serialized; Order first, then Name.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<ComponentDefinition> OrderedComponents =>
        Components.OrderBy(c => c.Order).ThenBy(c => c.Name);
}
