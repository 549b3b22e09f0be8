using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Platforms;

namespace Belrotec.LogiMaster.Deploy.Commands.Common;

/// <summary>
/// 建好部署树：tools-按版本存放工具 staging-上传进来的成品包 packages-可部署成品包
/// backups-数据库备份 shared-跨版本共享的文件。
/// </summary>
public class EnsureLayoutCommand : DeployCommandBase
{
    public override string Name => "EnsureLayout";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var layout = context.Layout;
        // All five mkdir lines are joined into one script, so a single remote command builds the
        // whole tree. DeployRoot and per-component directories are not created here.
        var script = string.Join(Environment.NewLine, new[]
        {
            context.Platform.MkdirScript(layout.ToolsDir),
            context.Platform.MkdirScript(layout.StagingDir),
            context.Platform.MkdirScript(layout.PackagesDir),
            context.Platform.MkdirScript(layout.BackupsDir),
            context.Platform.MkdirScript(layout.SharedDir),
        });

        // Created with sudo, the tree belongs to root; a non-root login account writes into it over
        // SFTP (packages, staging, history), so the project folder is handed to that account.
        if (Deploy.EnsureVersionOwnerCommand.IsRequired(context))
        {
            script += Environment.NewLine + context.Platform.ChangeOwnerScript(layout.ProjectRoot, context.Server.RunAsUser);
        }

        await RunScriptAsync(context, script, progress, cancellationToken, null, true, true);
    }
}
