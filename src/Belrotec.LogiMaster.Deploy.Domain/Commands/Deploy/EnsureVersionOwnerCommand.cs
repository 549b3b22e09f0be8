/*
 * Runs one change-owner script over the component root to hand it to RunAsUser when IsRequired
 * holds, and does nothing otherwise.
 */
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 把版本目录的属主改成承载进程账户（Linux + 提权 + 非 root 账户部署）。
/// 解压是用提权身份跑的，文件因此整棵归 root，未提权的服务账户读不到。
/// 组件目录（首次解压时同样由 root 建出）一并交出：指针文件与部署记录经 SFTP 以登录账户写入。
/// </summary>
public class EnsureVersionOwnerCommand(string component) : DeployCommandBase
{
    public override string Name => "EnsureOwner:" + component;

    /// <summary>什么时候要改属主。</summary>
    public static bool IsRequired(CommandContext context)
        => context.Platform.Family == OsFamily.Linux && context.Server.UseSudo && context.Server.RunAsUser != "root";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        if (!IsRequired(context))
        {
            return;
        }

        // The target is the component root rather than the single version directory.
        var target = context.Layout.ComponentRoot(component);

        // A five-minute timeout is passed for this script.
        await RunScriptAsync(
            context,
            context.Platform.ChangeOwnerScript(target, context.Server.RunAsUser),
            progress, cancellationToken,
            TimeSpan.FromMinutes(5), true);
        progress.Report(CommandOutput.Info($"{component}: 版本目录属主改为 {context.Server.RunAsUser}", Name));
    }
}
