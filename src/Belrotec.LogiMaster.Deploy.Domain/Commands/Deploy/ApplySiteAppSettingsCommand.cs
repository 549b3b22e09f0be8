/*
 * Chooses the appsettings file that the hosted code reads as its production config for one
 * component, and only on servers flagged HasSiteAppSettings. The site file name comes from the
 * server's EffectiveAppSettingsName. It is looked up in the version directory of the given stamp,
 * or of the plan's stamp when none is passed, and copied onto appsettings.Production.json in that
 * directory. Without it, an existing shared production file only yields a warning. With neither
 * file present the step throws.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Pipelines;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 把单站点配置变成被承载代码读到的 <c>appsettings.Production.json</c>，
/// 站点本来的文件原样留在版本目录里。
/// 发布包里没有站点配置时退回 shared 配置并记一条警告，两者都没有就报错。
/// </summary>
public class ApplySiteAppSettingsCommand(string component, string? stamp = null) : DeployCommandBase
{
    public const string ProductionFileName = "appsettings.Production.json";

    public override string Name => "SiteAppSettings:" + component;

    /// <summary>
    /// Builds the per-site file name, e.g. "Staging" gives appsettings.Staging.json.
    /// </summary>
    public static string FileName(string appSettingsName) => "appsettings." + appSettingsName + ".json";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Servers without site settings skip the step entirely and leave the version directory
        // untouched.
        if (!context.Server.HasSiteAppSettings)
        {
            return;
        }

        var targetStamp = stamp ?? context.Require<DeployPlan>(DeployContextKeys.Plan).Stamp;
        var versionDir = context.Layout.VersionDir(component, targetStamp);
        var siteFile = FileName(context.Server.EffectiveAppSettingsName);
        var source = context.Platform.Join(versionDir, siteFile);

        if (await context.Channel.ExistsAsync(source, cancellationToken))
        {
            await RunScriptAsync(
                context,
                context.Platform.CopyFileScript(source, context.Platform.Join(versionDir, ProductionFileName)),
                progress, cancellationToken, null, true);
            progress.Report(CommandOutput.Info($"{component} 使用 {siteFile} 作为 {ProductionFileName}", Name));
            return;
        }

        // On this path only the presence of the shared file is checked; nothing is copied.
        if (await context.Channel.ExistsAsync(
                context.Platform.Join(context.Layout.SharedComponentDir(component), ProductionFileName),
                cancellationToken))
        {
            progress.Report(CommandOutput.Warning(
                $"{component} 的发布包里没有 {siteFile}，使用 shared/{component}/{ProductionFileName}",
                Name));
            return;
        }

        throw new PackageSiteAppSettingsNotFoundException(component, siteFile);
    }
}
