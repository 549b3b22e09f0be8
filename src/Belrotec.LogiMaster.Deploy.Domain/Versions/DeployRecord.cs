/*
 * A plain data holder for the outcome of one deployment. RemoteVersionStore writes it as indented
 * JSON with web defaults, so property names become camelCase and Kind and Status are stored by
 * name. The top-level fields record identity, origin and timing. The nullable fields and the
 * nested reference classes hold details a given run may lack, such as a patch base, a migration
 * exit code or a health check.
 */
using System;
using System.Collections.Generic;

namespace Belrotec.LogiMaster.Deploy.Versions;

/// <summary>
/// The <c>deploy.json</c> of one version of one component on the target: what was deployed from
/// where, how it ended and what ran along with it.
/// </summary>
public class DeployRecord
{
    /// <summary>
    /// Component and Stamp together choose the remote path the record is written to and read from,
    /// so changing either after a write leaves the old file in place.
    /// </summary>
    public string Stamp { get; set; } = string.Empty;

    public string Project { get; set; } = string.Empty;

    public string Component { get; set; } = string.Empty;

    public ComponentKind Kind { get; set; }

    public string EntryDll { get; set; } = string.Empty;

    public FrameworkRef? Framework { get; set; }

    public PackageRef? Package { get; set; }

    public string DeployedBy { get; set; } = string.Empty;

    public string FromMachine { get; set; } = string.Empty;

    public string AppSettingsName { get; set; } = string.Empty;

    public DateTimeOffset StartedAtUtc { get; set; }

    public PatchRef? Patch { get; set; }

    public DeployStatus Status { get; set; }

    /// <summary>
    /// Nullable because the very first deployment of a component has no earlier stamp to refer to.
    /// </summary>
    public string? PreviousStamp { get; set; }

    public string? FailedStep { get; set; }

    public string? Error { get; set; }

    public MigrationRef? Migration { get; set; }

    public string? BackupFile { get; set; }

    public HealthRef? HealthCheck { get; set; }

    public DateTimeOffset? FinishedAtUtc { get; set; }

    public double? DurationSeconds { get; set; }

    public string? Notes { get; set; }

    public class FrameworkRef
    {
        public string? Name { get; set; }

        public string? Version { get; set; }
    }

    public class PackageRef
    {
        public string FileName { get; set; } = string.Empty;

        public string OriginalZip { get; set; } = string.Empty;

        public string Sha256 { get; set; } = string.Empty;

        public long SizeBytes { get; set; }
    }

    public class PatchRef
    {
        public string BaseStamp { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty list when the JSON omits files, but an explicit null in the JSON
        /// still gives null.
        /// </summary>
        public List<string> Files { get; set; } = [];
    }

    public class MigrationRef
    {
        public bool Ran { get; set; }

        public string? MigratorStamp { get; set; }

        /// <summary>
        /// Nullable separately from Ran, so a record can show a migration that was started without
        /// an exit code being captured.
        /// </summary>
        public int? ExitCode { get; set; }
    }

    public class HealthRef
    {
        public string Url { get; set; } = string.Empty;

        public int? StatusCode { get; set; }

        /// <summary>
        /// A count rather than a flag, so a check that passed on a later attempt still shows how
        /// many tries it took.
        /// </summary>
        public int Attempts { get; set; }
    }
}
