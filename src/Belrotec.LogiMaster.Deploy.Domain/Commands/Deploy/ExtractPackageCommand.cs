/*
 * Unpacks the uploaded component archive into the version directory named by the plan's stamp and
 * marks the component as staged. It reads RemotePackagePath, which the upload step sets. The step
 * is compensable: compensation deletes that version directory unless the component has already
 * been switched.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Pipelines;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 解压到版本目录。
/// </summary>
public class ExtractPackageCommand(ComponentDeployment component) : DeployCommandBase
{
    public override string Name => "Extract:" + component.Name;

    public override bool IsCompensable => true;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var plan = context.Require<DeployPlan>(DeployContextKeys.Plan);
        var target = context.Layout.VersionDir(component.Name, plan.Stamp);
        // Extraction gets a ten-minute timeout.
        await RunScriptAsync(
            context,
            context.Platform.ExtractScript(component.RemotePackagePath!, target),
            progress, cancellationToken,
            TimeSpan.FromMinutes(10), true);

        // IsStaged is set only after the extract script has returned.
        component.IsStaged = true;
        progress.Report(CommandOutput.Info("已解压到 " + target, Name));
    }

    /// <summary>切换之前失败的补偿：删掉刚解出来的版本目录。</summary>
    public override async Task CompensateAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // After a switch the version directory is left in place; only failures before the switch
        // remove it.
        if (component.IsSwitched)
        {
            return;
        }

        var plan = context.Require<DeployPlan>(DeployContextKeys.Plan);
        await context.Channel.DeleteAsync(context.Layout.VersionDir(component.Name, plan.Stamp), recursive: true, cancellationToken);
    }
}
