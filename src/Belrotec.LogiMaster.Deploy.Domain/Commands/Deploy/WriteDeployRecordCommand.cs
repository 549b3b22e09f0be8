/*
 * Writes a component's deploy record through IRemoteVersionStore for the given status. The static
 * WriteAsync builds or reuses the record for the plan's stamp and fills it from the plan, the
 * component and context items for migration, backups and health. Being public and static, it can
 * also be called with a failed step and an error. ExecuteAsync calls it with neither, and for a
 * Deployed status it also marks the previous stamp's record as Superseded.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands.Backup;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Versions;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 写部署记录；成功时把上一个成功版本的记录标为已被取代。
/// </summary>
public class WriteDeployRecordCommand(
    IRemoteVersionStore versions,
    ComponentDeployment component,
    DeployStatus status) : DeployCommandBase
{
    /// <summary>
    /// The name carries the status, e.g. WriteRecord:api:Deployed.
    /// </summary>
    public override string Name => $"WriteRecord:{component.Name}:{status}";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        await WriteAsync(versions, context, component, status, failedStep: null, error: null, cancellationToken);

        // Only a predecessor that is still Deployed is flipped. Failed or rolled-back records keep
        // their status.
        if (status == DeployStatus.Deployed && component.PreviousStamp is not null)
        {
            // The predecessor is read only after the new record has been written.
            var previous = await versions.ReadDeployRecordAsync(context, component.Name, component.PreviousStamp, cancellationToken);
            if (previous is { Status: DeployStatus.Deployed })
            {
                previous.Status = DeployStatus.Superseded;
                await versions.WriteDeployRecordAsync(context, previous, cancellationToken);
            }
        }
    }

    public static async Task WriteAsync(
        IRemoteVersionStore versions,
        CommandContext context,
        ComponentDeployment component,
        DeployStatus status,
        string? failedStep,
        string? error,
        CancellationToken cancellationToken)
    {
        var plan = context.Require<DeployPlan>(DeployContextKeys.Plan);
        // An existing record for this stamp is reused, so the fields set at the first write, such
        // as start time and package details, survive later writes. A patch version starts as a copy
        // of current, whose deploy.json names the base stamp; that one is not reused.
        var record = (await versions.ReadDeployRecordAsync(context, component.Name, plan.Stamp, cancellationToken) is { } existing
                         && existing.Stamp == plan.Stamp ? existing : null)
                      ?? new DeployRecord
                      {
                          Stamp = plan.Stamp,
                          Project = context.Project.Code,
                          Component = component.Name,
                          Kind = component.Definition.Kind,
                          EntryDll = component.EntryDll ?? string.Empty,
                          Framework = component.Package is null ? null : new DeployRecord.FrameworkRef
                          {
                              Name = component.Package.FrameworkName,
                              Version = component.Package.FrameworkVersion.ToString()
                          },
                          Package = new DeployRecord.PackageRef
                          {
                              FileName = component.RemotePackagePath is null ? string.Empty : Path.GetFileName(component.RemotePackagePath),
                              OriginalZip = Path.GetFileName(plan.SourcePath),
                              Sha256 = component.Archive?.Sha256 ?? plan.Sha256,
                              SizeBytes = component.Archive?.SizeBytes ?? plan.SizeBytes
                          },
                          DeployedBy = context.Operator,
                          FromMachine = Environment.MachineName,
                          AppSettingsName = context.Server.EffectiveAppSettingsName,
                          StartedAtUtc = plan.StartedAtUtc,
                          Patch = plan.IsPatch ? new DeployRecord.PatchRef
                          {
                              BaseStamp = plan.BaseStamp ?? string.Empty,
                              Files = [.. component.PatchFiles.Select(f => f.FileName)]
                          } : null
                      };

        // These fields are overwritten on every write, even on a reused record; PreviousStamp
        // keeps its old value when the component has none.
        record.Status = status;
        record.PreviousStamp = component.PreviousStamp ?? record.PreviousStamp;
        record.FailedStep = failedStep;
        record.Error = error;

        // A migration section is written whenever the key is present. If the stored value isn't an
        // int, ExitCode is null, and MigratorStamp is always the plan's stamp.
        if (context.Get<int?>(DeployContextKeys.MigrationExitCode).HasValue || context.Items.ContainsKey(DeployContextKeys.MigrationExitCode))
        {
            record.Migration = new DeployRecord.MigrationRef
            {
                Ran = true,
                MigratorStamp = plan.Stamp,
                ExitCode = context.Items.TryGetValue(DeployContextKeys.MigrationExitCode, out var v) && v is int code ? code : null
            };
        }

        // Backup files in the context are joined with a comma and a space; a null or empty list
        // leaves BackupFile unchanged.
        var backup = BackupSteps.Files(context);
        if (backup is { Count: > 0 })
        {
            record.BackupFile = string.Join(", ", backup);
        }

        // Health results are looked up per component under HealthPrefix plus the component name;
        // if none is found, HealthCheck stays unchanged.
        var health = context.Get<Belrotec.LogiMaster.Deploy.Health.HealthResult>(DeployContextKeys.HealthPrefix + component.Name);
        if (health is not null)
        {
            record.HealthCheck = new DeployRecord.HealthRef
            {
                Url = health.Url,
                StatusCode = health.StatusCode,
                Attempts = health.Attempts
            };
        }

        // Only Deployed and RolledBack set a finish time; other statuses leave it as it was. The
        // duration is rounded to 0.1 s, so 83.46 s becomes 83.5.
        if (status is DeployStatus.Deployed or DeployStatus.RolledBack)
        {
            record.FinishedAtUtc = DateTimeOffset.UtcNow;
            record.DurationSeconds = Math.Round((record.FinishedAtUtc.Value - record.StartedAtUtc).TotalSeconds, 1);
        }

        // The record is written whatever the status, even when no finish time was set.
        await versions.WriteDeployRecordAsync(context, record, cancellationToken);
    }
}
