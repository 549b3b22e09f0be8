/*
 * Compares the SHA-256 computed on the remote package with the local archive's hash and throws a
 * checksum mismatch naming the file when they differ; nothing on the server is changed.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Pipelines;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>只读校验。</summary>
public class VerifyRemoteChecksumCommand(ComponentDeployment component) : DeployCommandBase
{
    public override string Name => "VerifyChecksum:" + component.Name;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var result = await RunScriptAsync(
            context,
            context.Platform.Sha256Script(component.RemotePackagePath!),
            progress, cancellationToken, null, false);

        // The script output is trimmed and lowercased and the comparison is exact, so
        // Archive.Sha256 must be lowercase hex to match.
        var actual = result.Stdout.Trim().ToLowerInvariant();
        if (actual != component.Archive!.Sha256)
        {
            throw new PackageChecksumMismatchException(Path.GetFileName(component.RemotePackagePath!));
        }
    }
}
