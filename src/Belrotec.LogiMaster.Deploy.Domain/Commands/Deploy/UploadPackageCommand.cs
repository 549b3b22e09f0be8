/*
 * Uploads the locally prepared archive to the server's packages directory and records the remote
 * path on the component, where the extraction and checksum steps pick it up. Compensation deletes
 * the remote file and the local archive.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Pipelines;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>走通道上传组件包。</summary>
public class UploadPackageCommand(ComponentDeployment component) : DeployCommandBase
{
    public override string Name => "UploadPackage:" + component.Name;

    public override bool IsCompensable => true;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var plan = context.Require<DeployPlan>(DeployContextKeys.Plan);
        // Throws when no archive has been prepared for this component.
        var archive = component.Archive ?? throw new InvalidOperationException("Package not prepared");

        // The remote name is the stamp, a dash, the component name and the platform's archive
        // extension, e.g. stamp S1, component api and .zip give S1-api.zip.
        component.RemotePackagePath = context.Platform.Join(
            context.Layout.PackagesDir,
            plan.Stamp + "-" + component.Name + context.Platform.ArchiveExtension);

        // 10% 一报，避免刷屏。
        var lastPercent = -1.0;
        var sink = new Progress<TransferProgress>(p =>
        {
            // Starting from -1, the first report comes at 9% or more, then each time progress
            // moves at least 10 points past the last report, e.g. 9, 19, 29; any value of 100 or
            // more is always reported.
            if (p.Percent - lastPercent >= 10 || p.Percent >= 100)
            {
                lastPercent = p.Percent;
                progress.Report(CommandOutput.Info(
                    $"上传 {p.Percent:F0}% ({p.Transferred / 1024 / 1024}/{p.Total / 1024 / 1024} MB)",
                    Name));
            }
        });

        await context.Channel.UploadAsync(archive.LocalPath, component.RemotePackagePath!, sink, cancellationToken);
    }

    public override async Task CompensateAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // RemotePackagePath is still null when the failure happened before the upload set it.
        if (component.RemotePackagePath is not null)
        {
            await context.Channel.DeleteAsync(component.RemotePackagePath, recursive: false, cancellationToken);
        }

        if (component.Archive is not null && File.Exists(component.Archive.LocalPath))
        {
            File.Delete(component.Archive.LocalPath);
        }
    }
}
