/*
 * Builds the full deploy and incremental patch pipelines, which finish with the same activation
 * segment. That segment is expanded lazily by DeferredCommand from the DeployPlan stored in the
 * command context: Build stores the plan up front, and for a patch a command stores it at run
 * time. OnFailure records the failed step and error under context keys and marks staged components
 * as failed. The history step then reads those keys and the plan back from the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Backup;
using Belrotec.LogiMaster.Deploy.Commands.Deploy;
using Belrotec.LogiMaster.Deploy.Health;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Belrotec.LogiMaster.Deploy.Pointers;
using Belrotec.LogiMaster.Deploy.Probes;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.Backups;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Versions;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Pipelines;

/// <summary>部署流水线：激活段按计划编排停服务、迁移、切指针、起服务与健康检查，收尾写历史。</summary>
public class DeployPipelineBuilder : IPipelineBuilder<DeployPlan>, ITransientDependency
{
    private readonly IPrerequisiteRegistry _registry;
    private readonly LocalPaths _paths;
    private readonly PackagePreparer _preparer;
    private readonly IServiceManagerResolver _services;
    private readonly ICurrentPointerResolver _pointers;
    private readonly IRemoteVersionStore _versions;
    private readonly IHealthChecker _health;
    private readonly DeployExceptionLocalizer _messages;
    private readonly IDatabaseBackupStrategyResolver _backups;
    private readonly IPackageCatalog _catalog;
    private readonly IPackageDownloader _downloader;

    public DeployPipelineBuilder(
        IPrerequisiteRegistry registry,
        LocalPaths paths,
        PackagePreparer preparer,
        IServiceManagerResolver services,
        ICurrentPointerResolver pointers,
        IRemoteVersionStore versions,
        IHealthChecker health,
        DeployExceptionLocalizer messages,
        IDatabaseBackupStrategyResolver backups,
        IPackageCatalog catalog,
        IPackageDownloader downloader)
    {
        _catalog = catalog;
        _downloader = downloader;
        _messages = messages;
        _backups = backups;
        _registry = registry;
        _paths = paths;
        _preparer = preparer;
        _services = services;
        _pointers = pointers;
        _versions = versions;
        _health = health;
    }

    // 激活段：停服务 → 迁移 → 切指针 → 起服务 → 健康检查 → 写部署记录。
    private void AddActivationSteps(List<IDeployCommand> steps, DeployPlan plan, CommandContext context)
    {
        // 停全部服务（倒序）。
        foreach (var s in plan.Services.Reverse())
        {
            // Example: with components [Migrator, Api, Web], where Api and Web are services,
            // services stop as Web then Api and later start as Api then Web. Services therefore
            // come down in the reverse of their start order.
            steps.Add(new StopServiceCommand(_services, s));
        }

        // 先把迁移组件的指针切到新版本，再跑迁移。
        if (plan.Migrator is { } migratorTarget)
        {
            // The migrator pointer is switched whenever the plan has a migrator. This includes
            // patches, where ShouldRunMigrator is false and the migrator itself is not run.
            steps.Add(new SwitchPointerCommand(_pointers, migratorTarget));
        }

        if (plan.ShouldRunMigrator)
        {
            // When BackupBeforeMigrate is set, the backup is handed to RunMigratorCommand as a
            // deferred command whose database steps are built from the context when it runs.
            IDeployCommand? backup = context.Project.Settings.BackupBeforeMigrate
                ? new DeferredCommand("BackupBeforeMigrate", ctx => BackupSteps.For(ctx, _backups))
                : null;
            steps.Add(new RunMigratorCommand(backup, _services));
        }

        // The migrator is excluded because its pointer was already switched above. Each service
        // has its definition ensured, then is started and health-checked before the next
        // component's pointer moves.
        foreach (var c in plan.Components.Where(c => c.Definition.Kind != ComponentKind.DbMigrator))
        {
            steps.Add(new SwitchPointerCommand(_pointers, c));
            if (c.IsService)
            {
                steps.Add(new EnsureServiceDefinitionCommand(_services, c));
                steps.Add(new StartServiceCommand(_services, c));
                steps.Add(new HealthCheckCommand(_health, c));
            }
        }

        foreach (var c in plan.Components)
        {
            // Deployed records for every component, migrator included, are appended only after all
            // switches, starts and health checks.
            steps.Add(new WriteDeployRecordCommand(_versions, c, DeployStatus.Deployed));
        }
    }

    // 收尾：写一条历史，计划与失败步骤从 ctx 读取。
    private IReadOnlyList<IDeployCommand> FinallySteps(DeployPlan plan, string operation)
    {
        return [new AppendHistoryCommand(_versions, operation, ctx =>
        {
            var current = ctx.Get<DeployPlan>(DeployContextKeys.Plan);
            var failedStep = ctx.Get<string>("FailedStep");
            // The factory runs at the end against the context, so it reports whatever plan is
            // stored then; with no plan, Component, Stamp, Previous and DurationSeconds are null.
            // Previous is the first non-null PreviousStamp in component order. Duration counts
            // from the plan's construction, rounded to one decimal, so 83.46 s becomes 83.5.
            return new HistoryEvent
            {
                Component = current is null ? null : string.Join(",", current.Components.Select(c => c.Name)),
                Stamp = current?.Stamp,
                Previous = current?.Components.Select(c => c.PreviousStamp).FirstOrDefault(s => s is not null),
                DurationSeconds = current is null ? null : Math.Round((DateTimeOffset.UtcNow - current.StartedAtUtc).TotalSeconds, 1),
                Result = failedStep is null ? "success" : "failed",
                Message = failedStep is null
                    ? string.Empty
                    : $"failed at {failedStep}: {ctx.Get<string>("FailedError")}",
            };
        })];
    }

    // 失败时给已暂存的组件写一条 failed 部署记录（版本页才有据可看）。
    private async Task OnFailure(CommandContext context, Exception error, string failedStep)
    {
        // Stored before the plan check so history still reports the failure when no plan exists
        // yet.
        context.Set("FailedStep", failedStep);
        context.Set("FailedError", _messages.Localize(error));

        var plan = context.Get<DeployPlan>(DeployContextKeys.Plan);
        if (plan is null)
        {
            return;
        }

        foreach (var c in plan.Components.Where(c => c.IsStaged))
        {
            try
            {
                // Only staged components get a failed record carrying the failed step and
                // localized error. The default token cannot be cancelled, so the write is not cut
                // short by a cancelled run.
                await WriteDeployRecordCommand.WriteAsync(_versions, context, c, DeployStatus.Failed, failedStep, _messages.Localize(error), default);
            }
            catch
            {
                // 记录写不下去不能盖掉真正的失败原因。
            }
        }
    }

    private IReadOnlyList<IDeployCommand> ActivationSteps(CommandContext ctx)
    {
        // Built from the stored plan at run time, so the same method serves Build, where the plan
        // is set up front, and BuildPatch, where a command stores it later.
        var plan = ctx.Require<DeployPlan>(DeployContextKeys.Plan);
        var steps = new List<IDeployCommand>();
        AddActivationSteps(steps, plan, ctx);
        return steps;
    }

    /// <summary>
    /// 全量部署：计划先放进 ctx（"DeployPlan"），连接、建部署树、读磁盘余量、预检（Windows 另备 nssm），
    /// 再逐组件切包 → 上传 → 校验 → 解压 → 覆盖 shared → 站点配置 → 属主 → 写 staged 记录，
    /// 最后执行激活段（失败时由 <see cref="RollbackCommand"/> 退回上一版），收尾写 deploy 历史。
    /// </summary>
    public Pipeline Build(DeployPlan request, CommandContext context)
    {
        // Set before the pipeline is returned so that OnFailure, the activation segment and the
        // history factory all find the plan in the context.
        context.Set(DeployContextKeys.Plan, request);
        var steps = new List<IDeployCommand>
        {
            new Commands.Common.ConnectAndProbeOsCommand(),
            new Commands.Common.EnsureLayoutCommand(),
            new Commands.Common.ProbeDiskCommand(),
            new PreflightCommand(_registry),
        };
        if (context.Platform.Family == OsFamily.Windows)
        {
            steps.Add(new EnsureNssmCommand(_paths, _registry, _catalog, _downloader));
        }

        foreach (var c in request.Components)
        {
            // Each component adds eight staging steps in this fixed order, ending with a Staged
            // record. With three components on Windows, the top-level list has 5 + 24 + 2 = 31
            // steps.
            steps.Add(new PreparePackageCommand(_preparer, c));
            steps.Add(new UploadPackageCommand(c));
            steps.Add(new VerifyRemoteChecksumCommand(c));
            steps.Add(new ExtractPackageCommand(c));
            steps.Add(new OverlaySharedConfigCommand(c));
            steps.Add(new ApplySiteAppSettingsCommand(c.Name));
            steps.Add(new EnsureVersionOwnerCommand(c.Name));
            steps.Add(new WriteDeployRecordCommand(_versions, c, DeployStatus.Staged));
        }

        steps.Add(new RollbackCommand(_services, _pointers));
        steps.Add(new DeferredCommand("Activate", ActivationSteps));
        return new Pipeline("Deploy", steps, FinallySteps(request, "deploy"), OnFailure, _messages.Localize);
    }

    /// <summary>
    /// 增量补丁：计划在运行时由 ResolvePatchTargets 求出并放进 ctx，ApplyPatchFiles 逐组件暂存，
    /// 之后与全量部署相同的激活段与收尾。
    /// </summary>
    public Pipeline BuildPatch(PatchSet patch, IReadOnlyCollection<string>? limitToComponents, CommandContext context)
        => new("Patch",
            [
                new Commands.Common.ConnectAndProbeOsCommand(),
                new Commands.Patch.ResolvePatchTargetsCommand(_pointers, _versions, patch, limitToComponents),
                new Commands.Patch.ApplyPatchFilesCommand(_versions),
                new RollbackCommand(_services, _pointers),
                new DeferredCommand("Activate", ActivationSteps),
            ],
            // The plan does not exist yet; the history factory reads it from ctx at run time.
            FinallySteps(null!, "patch"),
            OnFailure,
            _messages.Localize);
}
