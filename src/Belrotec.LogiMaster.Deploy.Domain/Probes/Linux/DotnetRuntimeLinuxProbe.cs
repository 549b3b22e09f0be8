/*
 * Checks a Linux host for the ASP.NET Core runtime version the server needs and for libicu. The
 * script lists runtimes from the configured dotnet executable; if that is absent, it searches
 * common locations and reports MISSING along with any dotnet it found. Parse turns this into a
 * Missing, Error or Installed result with hints, and stores the libicu result in the context under
 * HasLibIcu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Parsing;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes.Linux;

[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class DotnetRuntimeLinuxProbe : ScriptProbeBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.DotnetRuntime;
    public override OsFamily Family => OsFamily.Linux;

    protected override string BuildScript(CommandContext context)
    {
        // 已知安装目录时直接探测那一份（多版本共存的机器上必须精确到这一版）；不存在时才去搜常见路径。
        var dotnet = context.Platform.Quote(context.Platform.DotnetExecutable(context.Server));
        // bash -lc runs a login shell so PATH entries set by profiles count, and readlink -f
        // records the real file behind a symlink such as /usr/bin/dotnet. The loop stops at the
        // first executable candidate, and the -n test skips an empty login-shell result.
        var command = $"if [ -x {dotnet} ]; then {dotnet} --list-runtimes; else " +
               "found=''; " +
               "for c in /usr/bin/dotnet /usr/share/dotnet/dotnet /usr/lib/dotnet/dotnet /opt/dotnet/dotnet \"$(bash -lc 'command -v dotnet' 2>/dev/null || true)\"; do " +
               "if [ -n \"$c\" ] && [ -x \"$c\" ]; then found=$(readlink -f \"$c\"); break; fi; done; " +
               "if [ -n \"$found\" ]; then echo \"MISSING|FOUND=$found\"; else echo MISSING; fi; fi\n";
        // Printed on its own line after either branch, so the ICU marker is never the first line.
        // grep reads all of ldconfig's output: with -q it stops at the first match, ldconfig can
        // die of SIGPIPE, and under pipefail the check would then report ICU=0.
        command += "if ldconfig -p 2>/dev/null | grep libicuuc >/dev/null; then echo ICU=1; else echo ICU=0; fi";
        return command;
    }

    protected override ProbeResult Parse(string stdout, CommandContext context)
    {
        // Only an explicit ICU=0 counts as missing, so output without the marker is taken to mean
        // libicu is present.
        var hasIcu = !stdout.Contains("ICU=0");
        context.Set("HasLibIcu", hasIcu);

        if (stdout.StartsWith("MISSING", StringComparison.Ordinal))
        {
            // 安装目录不对时给出修正建议而不是只说"缺少运行时"。
            var notes = new List<string>();
            // FOUND is read only from the first line, the MISSING line. For example,
            // FOUND=/usr/share/dotnet/dotnet gives the suggested directory /usr/share/dotnet.
            var found = ScriptProbeBase.ValueOf(stdout.Split('\n')[0], "FOUND");
            if (!string.IsNullOrEmpty(found))
            {
                var expected = context.Platform.DotnetExecutable(context.Server);
                var directory = found.EndsWith("/dotnet", StringComparison.Ordinal)
                    ? found[..^"/dotnet".Length]
                    : found;
                notes.Add($"{expected} 不存在，但在 {found} 找到了 dotnet；把运行时前置组件的安装目录改为 {directory} 即可直接使用");
            }
            if (!hasIcu)
            {
                notes.Add("缺少 libicu，.NET 无法启动 ABP 应用；安装运行时时会用系统包管理器补装（dnf/yum/apt install libicu）");
            }
            // With no notes, the detail is null rather than an empty string.
            return ProbeResult.Missing(Prerequisite, notes.Count == 0 ? null : string.Join("；", notes));
        }

        var runtimes = DotnetRuntimeListParser.Parse(stdout);
        var required = context.Server.RequiredRuntimeVersion;
        var version = DotnetRuntimeListParser.HighestAspNetCore(runtimes, required);
        var summary = string.Join(", ", runtimes.Select(r => $"{r.Name} {r.Version}"));
        // Runtimes exist but none satisfies the required version; the message lists the installed
        // ones, or a placeholder when the list is empty.
        if (version is null)
        {
            return ProbeResult.Missing(Prerequisite,
                $"缺少 ASP.NET Core {required} 运行时；已安装：{(summary.Length == 0 ? "无" : summary)}" +
                (hasIcu ? string.Empty : "；缺少 libicu，.NET 无法启动 ABP 应用；安装运行时时会用系统包管理器补装（dnf/yum/apt install libicu）"));
        }
        if (!hasIcu)
        {
            // 运行时在但启动会崩 —— 登记成"异常"而不是"正常"。
            return ProbeResult.Error(Prerequisite,
                $"{summary}；缺少 libicu，.NET 无法启动 ABP 应用；安装运行时时会用系统包管理器补装（dnf/yum/apt install libicu）",
                version.ToString(), context.Platform.DotnetExecutable(context.Server));
        }
        // 路径记实际的 dotnet 位置，不假设安装在 /usr/bin。
        return ProbeResult.Installed(Prerequisite, version.ToString(), summary, context.Platform.DotnetExecutable(context.Server));
    }
}
