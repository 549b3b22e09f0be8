/*
 * Builds the pipeline that installs one prerequisite: connect, download the package, upload it to
 * staging, run the installer's own steps, then verify with a probe. The installer is chosen from
 * the registry for the prerequisite and target server before any step runs. The closing steps
 * clear staging and append an install history entry, which reads the FailedStep and FailedError
 * values that OnStepFailed writes into the context.
 */
using System;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Belrotec.LogiMaster.Deploy.Installers;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Belrotec.LogiMaster.Deploy.Probes;
using Belrotec.LogiMaster.Deploy.Versions;
using Volo.Abp.DependencyInjection;
using Belrotec.LogiMaster.Deploy.Localization;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

public class InstallPrerequisitePipelineBuilder(
    IPrerequisiteRegistry registry,
    IPackageCatalog catalog,
    IPackageDownloader downloader,
    IRemoteVersionStore versions,
    DeployExceptionLocalizer messages) : IPipelineBuilder<InstallRequest>, ITransientDependency
{
    /// <summary>安装结束后的历史事件：成功时消息为包 Id，失败时记录失败步骤与原因。</summary>
    private static HistoryEvent CreateHistory(InstallRequest request, CommandContext ctx)
    {
        var history = new HistoryEvent
        {
            Component = request.Prerequisite.ToString(),
            Stamp = request.Package.Version
        };
        // For a failure at step "Upload" with error "timeout", the message becomes "failed at
        // Upload: timeout"; on success it is the package Id.
        history.Result = ctx.Get<string>("FailedStep") == null ? "success" : "failed";
        var failedStep = ctx.Get<string>("FailedStep");
        history.Message = failedStep != null
            ? "failed at " + failedStep + ": " + ctx.Get<string>("FailedError")
            : request.Package.Id;
        return history;
    }

    private Task OnStepFailed(CommandContext ctx, Exception ex, string step)
    {
        ctx.Set("FailedStep", step);
        ctx.Set("FailedError", messages.Localize(ex));
        return Task.CompletedTask;
    }

    /// <summary>
    /// 下载安装包（及辅助包）→ 上传到 staging → 安装器自己的步骤 → 用真实探针验证；
    /// 收尾清掉 staging 里的上传并写一条 install 历史。
    /// </summary>
    public Pipeline Build(InstallRequest request, CommandContext context)
    {
        var installer = registry.GetInstaller(request.Prerequisite, context.Server);
        var steps = new List<IDeployCommand>
        {
            new Commands.Common.ConnectAndProbeOsCommand(),
            new DownloadPackageCommand(downloader, catalog, request, installer),
            new UploadToStagingCommand(request, installer),
        };
        // Installer-specific steps are produced here, at build time, from the request and context,
        // and are placed after the upload and before verification.
        steps.AddRange(installer.BuildSteps(request, context));
        steps.Add(new VerifyPrerequisiteCommand(registry, request.Prerequisite));
        return new Pipeline("Install:" + request.Prerequisite, steps,
            [new CleanupStagingCommand(), new Commands.Deploy.AppendHistoryCommand(versions, "install", ctx => CreateHistory(request, ctx))],
            OnStepFailed,
            messages.Localize);
    }
}
