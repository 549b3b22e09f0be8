/*
 * Cuts the single-component archive on the local machine from the plan's source package, in the
 * server platform's package format. The result is stored on the component's Archive, where the
 * upload, checksum and record steps read it. Work files go under the temp directory in
 * logimaster-deploy/<RunId>, so each run id gets its own folder.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Pipelines;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>本机切出单组件包。</summary>
public class PreparePackageCommand(
    PackagePreparer preparer,
    ComponentDeployment component) : DeployCommandBase
{
    public override string Name => "PreparePackage:" + component.Name;

    public override bool IsCompensable => true;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var plan = context.Require<DeployPlan>(DeployContextKeys.Plan);
        var workDir = Path.Combine(Path.GetTempPath(), "logimaster-deploy", context.RunId);

        component.Archive = await preparer.PrepareAsync(
            plan.SourcePath,
            component.Package,
            context.Platform.PackageFormat,
            workDir,
            cancellationToken);

        progress.Report(CommandOutput.Info(
            $"已切出 {component.Name}：{component.Archive.SizeBytes / 1024 / 1024} MB，{component.Archive.Format}",
            Name));
    }

    /// <summary>
    /// Compensation removes only the local archive file, and only if it exists; the work directory
    /// is left as it is.
    /// </summary>
    public override Task CompensateAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        if (component.Archive is not null && File.Exists(component.Archive.LocalPath))
        {
            File.Delete(component.Archive.LocalPath);
        }

        return Task.CompletedTask;
    }
}
