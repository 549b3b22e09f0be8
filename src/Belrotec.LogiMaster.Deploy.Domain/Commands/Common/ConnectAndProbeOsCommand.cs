/*
 * Opens the channel if it is not already open and runs the platform's OS info script. The parsed
 * OsInfo goes into the context, where later steps read it. The computed clock skew is stored only
 * when the server reported its time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Platforms;

namespace Belrotec.LogiMaster.Deploy.Commands.Common;

/// <summary>
/// 接上并做第一次体检：这台机器是什么系统、用什么 Shell、时钟走没走直、当前帐号有没有管理员权限。
///
/// 把 <see cref="OsInfo"/> 写进 Context，向进度通道报告一条总览，
/// 时钟偏差过大或 Windows 下缺管理员权限时另给警告。
/// </summary>
public class ConnectAndProbeOsCommand : DeployCommandBase
{
    /// <summary>
    /// Compared against the absolute value of the skew after rounding to whole seconds.
    /// </summary>
    public const int ClockSkewWarningSeconds = 300;

    public override string Name => "ConnectAndProbeOs";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Connecting only when needed lets this command reuse a channel an earlier step already
        // opened.
        if (!context.Channel.IsConnected)
        {
            await context.Channel.ConnectAsync(cancellationToken);
        }

        var result = await RunScriptAsync(context, context.Platform.OsInfoScript(),
            progress, cancellationToken, null, false, true);

        var info = OsInfo.Parse(result.Stdout);
        context.Set(ContextKeys.OsInfo, info);

        progress.Report(CommandOutput.Info(
            $"{info.Name} {info.Version} ({info.Arch}) @ {info.Hostname}, 用户 {info.User}",
            Name));

        if (info.ServerTime is { } serverTime)
        {
            // Skew is server time minus local time, rounded. A server 301.6 s ahead gives +302 and
            // a warning, while one 299.4 s behind gives -299 and no warning.
            var skew = Math.Round((serverTime - DateTimeOffset.Now).TotalSeconds);
            context.Set(ContextKeys.ClockSkewSeconds, skew);
            if (Math.Abs(skew) > ClockSkewWarningSeconds)
            {
                progress.Report(CommandOutput.Warning(
                    $"服务器时钟与本机相差 {skew:+0;-0} 秒", Name));
            }
        }

        if (context.Platform.Family == OsFamily.Windows && !info.IsAdmin)
        {
            progress.Report(CommandOutput.Warning(
                "SSH 用户不是本地管理员，NSSM、安装器与防火墙操作将失败", Name));
        }
    }
}
