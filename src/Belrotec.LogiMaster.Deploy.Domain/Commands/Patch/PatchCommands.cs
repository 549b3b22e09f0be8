/*
 * Turns a PatchSet into a staged patch deployment in two steps that share a DeployPlan through
 * DeployContextKeys.Plan, so resolving must come before applying. ResolvePatchTargetsCommand
 * selects components that have a current pointer and whose current directory already holds patch
 * files, demands that every patch file match somewhere, and picks a stamp not yet used as a
 * version directory. ApplyPatchFilesCommand copies each component's current directory into the new
 * version directory, overwrites and checksums the patched files, and reapplies site appsettings
 * when touched. It then sets ownership and records the component as Staged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands.Deploy;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Pointers;
using Belrotec.LogiMaster.Deploy.Versions;

namespace Belrotec.LogiMaster.Deploy.Commands.Patch;

public class ResolvePatchTargetsCommand : DeployCommandBase
{
    private readonly ICurrentPointerResolver _pointers;
    private readonly IRemoteVersionStore _versions;
    private readonly PatchSet _patch;
    /// <summary>
    /// Null means every component; otherwise names are compared case-insensitively.
    /// </summary>
    private readonly IReadOnlyCollection<string>? _limitToComponents;

    public ResolvePatchTargetsCommand(ICurrentPointerResolver pointers, IRemoteVersionStore versions,
        PatchSet patch, IReadOnlyCollection<string>? limitToComponents = null)
    {
        _pointers = pointers;
        _versions = versions;
        _patch = patch;
        _limitToComponents = limitToComponents;
    }

    public override string Name => "ResolvePatchTargets";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress,
        CancellationToken cancellationToken)
    {
        // Size is the sum of the patch file sizes, and the stamp starts from the patch's
        // StampTime, to be made unique below.
        var plan = new DeployPlan
        {
            SourcePath = _patch.SourcePath,
            Sha256 = string.Empty,
            SizeBytes = _patch.Files.Sum(f => f.SizeBytes),
            StampTime = _patch.StampTime,
            IsPatch = true,
            Stamp = VersionStampFactory.Create(_patch.StampTime)
        };

        // Names of patch files found in at least one component; one file may hit several
        // components.
        var matchedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Components are visited in project order, which sets the order of plan.Components and
        // makes BaseStamp the first matched component's pointer.
        foreach (var definition in context.Project.OrderedComponents)
        {
            if (_limitToComponents != null && !_limitToComponents.Contains(definition.Name, StringComparer.OrdinalIgnoreCase))
                continue;

            var pointer = await _pointers.Get(context.Platform.Family).ReadAsync(context, definition.Name, cancellationToken);
            if (pointer.Current == null) continue;

            // The patch applies on top of what the pointer states; verify against disk.
            var current = context.Layout.CurrentDir(definition.Name);
            var hits = new List<PatchFile>();
            foreach (var file in _patch.Files)
            {
                if (await context.Channel.ExistsAsync(context.Platform.Join(current, file.FileName), cancellationToken))
                {
                    hits.Add(file);
                    matchedFiles.Add(file.FileName);
                }
            }

            // Components with no matching file stay out of the plan.
            if (hits.Count == 0) continue;

            var currentRecord = await _versions.ReadDeployRecordAsync(context, definition.Name, pointer.Current, cancellationToken);
            // The entry DLL comes from the current version's deploy record, or is null when there
            // is no record.
            var compDeploy = new ComponentDeployment(definition, null, currentRecord?.EntryDll)
            {
                PreviousStamp = pointer.Current
            };
            compDeploy.PatchFiles.AddRange(hits);
            plan.Components.Add(compDeploy);
            plan.BaseStamp ??= pointer.Current;

            progress.Report(CommandOutput.Info(
                $"{definition.Name}（当前 {pointer.Current}）命中 {hits.Count} 个文件：{string.Join(", ", hits.Select(h => h.FileName))}",
                Name));
        }

        // Hard error over silent skip: a multi-file patch applies whole or not at all.
        var orphan = _patch.Files.FirstOrDefault(f => !matchedFiles.Contains(f.FileName));
        if (orphan != null)
            throw new PatchFileNotInCurrentException(orphan.FileName);

        // The predicate treats a candidate as taken when its version directory exists for any
        // planned component.
        plan.Stamp = await VersionStampFactory.UniqueAsync(plan.Stamp, async candidate =>
        {
            foreach (var c in plan.Components)
                if (await context.Channel.ExistsAsync(context.Layout.VersionDir(c.Name, candidate), cancellationToken))
                    return true;
            return false;
        });

        // The plan is stored only after every check has passed.
        context.Set(DeployContextKeys.Plan, plan);
        progress.Report(CommandOutput.Info(
            $"补丁版本戳 {plan.Stamp}，目标组件：{string.Join(", ", plan.Components.Select(c => c.Name))}", Name));
    }
}

public class ApplyPatchFilesCommand : DeployCommandBase
{
    private readonly IRemoteVersionStore _versions;

    public ApplyPatchFilesCommand(IRemoteVersionStore versions)
    {
        _versions = versions;
    }

    public override string Name => "ApplyPatch";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress,
        CancellationToken cancellationToken)
    {
        var plan = context.Require<DeployPlan>(DeployContextKeys.Plan);
        // A per-run temp directory holds entries extracted from zip-backed patch files.
        var temp = Path.Combine(Path.GetTempPath(), "logimaster-deploy", context.RunId);
        Directory.CreateDirectory(temp);

        foreach (var component in plan.Components)
        {
            var versionDir = context.Layout.VersionDir(component.Name, plan.Stamp);

            // current is the baseline: unchanged files are carried over, patched files replaced.
            var copy = context.Platform.CopyVersionFromCurrentScript(context.Layout.CurrentDir(component.Name), versionDir);
            // The elevated copy, allowed up to ten minutes, must precede the uploads so patched
            // files overwrite the copied ones.
            await RunScriptAsync(context, copy, progress, cancellationToken, timeout: TimeSpan.FromMinutes(10), useElevation: true);
            progress.Report(CommandOutput.Info($"{component.Name}: 已复制 current → {plan.Stamp}", Name));

            foreach (var file in component.PatchFiles)
            {
                var local = MaterializeLocal(file, temp);
                var remote = context.Platform.Join(versionDir, file.FileName);

                await context.Channel.UploadAsync(local, remote, cancellationToken: cancellationToken);
                var expected = PackageAnalyzer.Sha256Of(local);
                var actual = await RunScriptAsync(context, context.Platform.Sha256Script(remote),
                    progress, cancellationToken, useElevation: false);
                // The remote hash is trimmed and lowercased, then compared exactly; a mismatch
                // throws and stops the remaining files and components.
                if (actual.Stdout.Trim().ToLowerInvariant() != expected)
                    throw new PackageChecksumMismatchException(file.FileName);
                progress.Report(CommandOutput.Info($"{component.Name}: 已覆盖 {file.FileName}", Name));
            }

            // Site configuration overrides the package's appsettings.json.
            var siteFile = ApplySiteAppSettingsCommand.FileName(context.Server.EffectiveAppSettingsName);
            // Site settings are reapplied only when the server has them and the patch contains the
            // file under that name; the overlay then copies the shared component directory over
            // the version directory.
            if (context.Server.HasSiteAppSettings && component.PatchFiles.Any(f => f.FileName.Equals(siteFile, StringComparison.OrdinalIgnoreCase)))
            {
                await new ApplySiteAppSettingsCommand(component.Name, plan.Stamp).ExecuteAsync(context, progress, cancellationToken);
                var overlay = context.Platform.CopyOverlayScript(context.Layout.SharedComponentDir(component.Name), versionDir);
                await RunScriptAsync(context, overlay, progress, cancellationToken, useElevation: true);
            }

            // Ownership is fixed after every file for the component is in place.
            await new EnsureVersionOwnerCommand(component.Name).ExecuteAsync(context, progress, cancellationToken);

            // Each component is marked and recorded Staged as soon as it finishes, so a failure in
            // a later component leaves earlier ones recorded as Staged.
            component.IsStaged = true;
            await WriteDeployRecordCommand.WriteAsync(_versions, context, component, DeployStatus.Staged, failedStep: null, error: null, cancellationToken);
        }
    }

    /// <summary>
    /// A patch file's LocalPath may be "{zip}::{entry}" when the patch was pulled from a legacy
    /// full zip package; materialize that entry into the run's temp dir. Plain paths pass through.
    /// </summary>
    private static string MaterializeLocal(PatchFile file, string temp)
    {
        // E.g. "C:\pkgs\full.zip::bin/App.dll" splits into zip "C:\pkgs\full.zip" and entry
        // "bin/App.dll"; a single colon such as the drive letter does not match.
        var sep = file.LocalPath.IndexOf("::", StringComparison.Ordinal);
        if (sep < 0) return file.LocalPath;

        var zip = file.LocalPath[..sep];
        var entryName = file.LocalPath[(sep + 2)..];
        // The extracted copy is named after the patch FileName, not after the entry path.
        var target = Path.Combine(temp, file.FileName);

        using var archive = LegacyZip.OpenRead(zip);
        archive.GetEntry(entryName)!.ExtractToFile(target, overwrite: true);
        return target;
    }
}
