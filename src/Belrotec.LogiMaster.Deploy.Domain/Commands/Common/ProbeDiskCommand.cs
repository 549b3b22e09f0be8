/*
 * Runs the platform's free-space script on the deploy root. When it succeeds and prints a whole
 * number of bytes, that number is stored in the context and reported in GiB. Otherwise the step
 * only reports a warning with the stderr text and does not throw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Commands.Common;

public class ProbeDiskCommand : DeployCommandBase
{
    public override string Name => "ProbeDisk";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var result = await RunScriptAsync(
            context, context.Platform.DiskFreeScript(context.Layout.DeployRoot),
            progress, cancellationToken, null, false, false);

        // Stdout that is not a whole number after trimming, such as "12.5" or a value with units,
        // counts as unreadable. As an example, 10,737,418,240 bytes prints 10.0 GB.
        if (result.IsSuccess && long.TryParse(result.Stdout.Trim(), out var bytes))
        {
            context.Set(ContextKeys.DiskFreeBytes, bytes);
            progress.Report(CommandOutput.Info(
                $"部署盘剩余 {bytes / 1024.0 / 1024 / 1024:F1} GB", Name));
        }
        else
        {
            progress.Report(CommandOutput.Warning(
                "无法读取磁盘剩余空间：" + result.Stderr.Trim(), Name));
        }
    }
}
