/*
 * Runs each probe as a pipeline. A subclass builds a read-only script, the server's channel runs
 * it with the probe's timeout and elevation choice, and the subclass parses the cleaned stdout
 * into a ProbeResult. Only a failed run that printed nothing becomes an Error here; every other
 * run reaches Parse. ValueOf is a shared reader for the pipe-separated KEY=VALUE output.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;

namespace Belrotec.LogiMaster.Deploy.Probes;

/// <summary>
/// 探测器骨架:脚本生成 + 远程执行 + 输出解析的流水线。
/// <para><see cref="ShellResult.IsSuccess"/> 仅说明探测脚本自身跑完,不等于「组件已安装」——
/// 安装与否由 <see cref="Parse"/> 依据 stdout 判定。</para>
/// </summary>
public abstract class ScriptProbeBase : IEnvironmentProbe
{
    /// <inheritdoc />
    public abstract Prerequisite Prerequisite { get; }

    /// <inheritdoc />
    public abstract OsFamily Family { get; }

    /// <inheritdoc />
    public virtual ServiceHostKind? ServiceHost => null;

    /// <summary>生成该组件的探测脚本(只读,幂等)。</summary>
    protected abstract string BuildScript(CommandContext context);

    /// <summary>把探测 stdout 解析为结果。</summary>
    protected abstract ProbeResult Parse(string stdout, CommandContext context);

    /// <inheritdoc />
    public virtual async Task<ProbeResult> ProbeAsync(
        CommandContext context, CancellationToken cancellationToken)
    {
        var script = BuildScript(context);

        // The command name is, for example, Probe:MySql. No progress reporter is passed.
        var result = await context.Channel.RunAsync(
            new ShellRequest(
                Script: script,
                Timeout: ProbeTimeout,
                UseElevation: ShouldUseElevation(context),
                CommandName: $"Probe:{Prerequisite}"),
            progress: null,
            cancellationToken);

        // PowerShell 偶发会输出 NUL 字符，先清理再判断是否有效结果
        var stdout = result.Stdout.Replace("\0", string.Empty).Trim();

        // 脚本执行失败且没有任何可解析输出时,按探测失败处理
        if (!result.IsSuccess && stdout.Length == 0)
        {
            // Stderr becomes the detail. A failed run that still printed output goes to Parse
            // instead, so Parse can receive partial output.
            return ProbeResult.Error(Prerequisite, result.Stderr.Trim());
        }

        return Parse(stdout, context);
    }

    /// <summary>返回 <see langword="true"/> 时探测脚本以提权方式执行。</summary>
    protected virtual bool ShouldUseElevation(CommandContext context) => false;

    /// <summary>探测脚本的超时时间。</summary>
    protected virtual TimeSpan ProbeTimeout => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Keys compare case-insensitively and the first match wins. A part without '=' or with an
    /// empty key is skipped, and a missing key yields an empty string. Example: key state on
    /// FOUND|SERVICE=MySQL80|STATE=Running returns Running. Only the first '=' splits, so A=b=c
    /// gives b=c.
    /// </summary>
    protected static string ValueOf(string line, string key)
    {
        // 探测脚本统一输出「FOUND|KEY=VALUE|KEY=VALUE」形式,这里抽取你要的那一个。
        // 值里若需管道符,由脚本端替换掉,不在这一层处理。
        foreach (var part in line.Split('|'))
        {
            var idx = part.IndexOf('=');
            if (idx <= 0)
            {
                continue;
            }

            if (string.Equals(part[..idx], key, StringComparison.OrdinalIgnoreCase))
            {
                return part[(idx + 1)..].Trim();
            }
        }

        return string.Empty;
    }
}
