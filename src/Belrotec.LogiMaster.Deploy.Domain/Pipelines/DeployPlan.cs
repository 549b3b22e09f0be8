/*
 * Describes one deploy run: the source package's path, hash, size and stamp, the per-component
 * deployments, and derived views used to order steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>一次部署计划。</summary>
public sealed class DeployPlan
{
    public required string SourcePath { get; init; }

    public required string Sha256 { get; init; }

    public required long SizeBytes { get; init; }

    public required DateTimeOffset StampTime { get; init; }

    public string Stamp { get; set; } = string.Empty;

    /// <summary>增量包的基线时间戳；全量包为 null。</summary>
    public string? BaseStamp { get; set; }

    /// <summary>是否为增量包；增量包不跑 migrator。</summary>
    public bool IsPatch { get; init; }

    public List<ComponentDeployment> Components { get; } = [];

    /// <summary>
    /// Re-evaluated on each access and kept in Components order, which the activation segment
    /// reverses when stopping services.
    /// </summary>
    public IEnumerable<ComponentDeployment> Services => Components.Where(c => c.IsService);

    public ComponentDeployment? Migrator => Components.FirstOrDefault(c => c.Definition.Kind == ComponentKind.DbMigrator);

    /// <summary>本次是否会实际跑 migrator。</summary>
    public bool ShouldRunMigrator => !IsPatch && Migrator is not null;

    /// <summary>
    /// Captured when the plan is constructed; the history step measures the run's duration from it.
    /// </summary>
    public DateTimeOffset StartedAtUtc { get; } = DateTimeOffset.UtcNow;
}
