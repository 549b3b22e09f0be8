/*
 * Runs the plan's migrator once against its current directory. It reads the deploy plan from the
 * context, runs an optional preceding command, and builds the run-once script either from the
 * service manager or from the platform's dotnet runner. The script runs with a configurable
 * timeout, and the exit code is recorded in the context before a failed result is turned into an
 * exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 跑数据库迁移——执行器<b>临时停止</b>、迁移器跑一次、再<b>拉回来</b>
/// （原项目 <c>ScriptPipelineService.RunMySqlMigration</c>）。
/// 不设回滚：迁移若引发问题，回滚到上一版二进制同样解决不了数据库状态，
/// 那是备份的事。
/// </summary>
public class RunMigratorCommand : DeployCommandBase
{
    /// <summary>
    /// Optional command executed just before the migration; when null, nothing runs first.
    /// </summary>
    private readonly IDeployCommand? _beforeMigration;
    /// <summary>
    /// When null, the script is built from the platform's dotnet runner instead of the service
    /// manager.
    /// </summary>
    private readonly IServiceManagerResolver? _services;

    public RunMigratorCommand(
        IDeployCommand? beforeMigration = null,
        IServiceManagerResolver? services = null)
    {
        _beforeMigration = beforeMigration;
        _services = services;
    }

    public override string Name => "RunMigrator";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var plan = context.Require<DeployPlan>(DeployContextKeys.Plan);
        var migrator = plan.Migrator;
        // Both a missing migrator and one without an entry dll skip the step with a warning
        // instead of failing.
        if (migrator?.EntryDll is null)
        {
            progress.Report(CommandOutput.Warning("本次部署不含迁移器，跳过迁移", Name));
            return;
        }

        var platform = context.Platform;
        var current = context.Layout.CurrentDir(migrator.Name);

        if (_beforeMigration is not null)
        {
            await _beforeMigration.ExecuteAsync(context, progress, cancellationToken);
        }

        // At least one minute: a setting of 0 becomes 1, while 15 stays 15.
        var timeout = TimeSpan.FromMinutes(Math.Max(1,
            context.Project.Settings.MigratorTimeoutMinutes));

        // Windows 下的 migrator 是托管 Windows 服务，`dotnet migrator.dll` 跑不动
        // （那是个 Windows 服务程序，得在 ServiceBase 下跑——它走服务控制管理器，
        // 见 ScriptPipelineService.RunMySqlMigration）。所以这里要按平台走：
        // 服务端这条路跑 `dotnet <dll>`，Windows 那条路临时装成 nssm Application。
        string command;
        if (_services is null)
        {
            // 兼容不带协调器的用法（单点回归测试）：只有服务端一条路。
            command = platform.RunDotnetScript(
                current,
                platform.DotnetExecutable(context.Server),
                migrator.EntryDll);
        }
        else
        {
            command = _services.Get(context).RunOnceScript(context, current, migrator.EntryDll);
        }

        var result = await RunScriptAsync(
            context, command, progress, cancellationToken, timeout, true, false);

        // Recorded before the success test, so the exit code stays available in the context after
        // the throw.
        context.Set(DeployContextKeys.MigrationExitCode, result.ExitCode);
        if (!result.IsSuccess)
        {
            throw new ChannelCommandFailedException(
                result.ExitCode, "dotnet " + migrator.EntryDll);
        }

        progress.Report(CommandOutput.Info("数据库迁移完成", Name));
    }
}
