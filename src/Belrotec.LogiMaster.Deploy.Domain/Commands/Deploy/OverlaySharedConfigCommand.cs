/*
 * Copies the files under shared/<component> over the version directory for the plan's stamp, so
 * shared settings sit on top of those shipped in the package. When the shared directory is absent,
 * a warning is reported and the packaged config stays as it is.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Pipelines;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>把 shared/{组件} 的配置覆盖到版本目录。</summary>
public class OverlaySharedConfigCommand(ComponentDeployment component) : DeployCommandBase
{
    public override string Name => "OverlayShared:" + component.Name;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var plan = context.Require<DeployPlan>(DeployContextKeys.Plan);
        var shared = context.Layout.SharedComponentDir(component.Name);
        // Existence is checked on the remote side through the channel.
        if (!await context.Channel.ExistsAsync(shared, cancellationToken))
        {
            progress.Report(CommandOutput.Warning($"shared/{component.Name} 不存在，使用包内配置", Name));
            return;
        }

        await RunScriptAsync(
            context,
            context.Platform.CopyOverlayScript(shared, context.Layout.VersionDir(component.Name, plan.Stamp)),
            progress, cancellationToken, null, true);
        progress.Report(CommandOutput.Info($"已覆盖 shared/{component.Name} 配置", Name));
    }
}
