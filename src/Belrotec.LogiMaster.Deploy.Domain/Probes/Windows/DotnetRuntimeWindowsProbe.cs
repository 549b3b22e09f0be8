/*
 * Probes the .NET runtime on Windows. It runs the server's dotnet executable with --list-runtimes,
 * or prints MISSING when the file is absent. It then asks the runtime-list parser for the highest
 * ASP.NET Core runtime meeting the server's required version. A match becomes Installed; otherwise
 * the result is Missing, and the detail lists the installed runtimes.
 */
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Parsing;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes.Windows;

/// <summary>
/// .NET 运行时探测(Windows,只读,幂等):
/// 列出已安装的运行时,按服务器要求的 ASP.NET Core 版本判定;
/// 可执行文件缺失或没有合乎要求的版本时均返回 Missing。
/// </summary>
[ExposeServices(typeof(IEnvironmentProbe), IncludeSelf = true)]
public class DotnetRuntimeWindowsProbe : ScriptProbeBase, ITransientDependency
{
    public override Prerequisite Prerequisite => Prerequisite.DotnetRuntime;
    public override OsFamily Family => OsFamily.Windows;

    protected override string BuildScript(CommandContext context)
    {
        // 只读:可执行文件缺失时输出固定的 MISSING 标记
        var exe = context.Platform.Quote(context.Platform.DotnetExecutable(context.Server).Replace('/', '\\'));
        // The path is switched to backslashes before quoting. Using -LiteralPath stops PowerShell
        // from treating wildcard characters in the path as patterns.
        return $"if (Test-Path -LiteralPath {exe}) {{ & {exe} --list-runtimes }} else {{ Write-Output 'MISSING' }}";
    }

    protected override ProbeResult Parse(string stdout, CommandContext context)
    {
        if (stdout.StartsWith("MISSING"))
        {
            return ProbeResult.Missing(Prerequisite);
        }

        var runtimes = DotnetRuntimeListParser.Parse(stdout);
        // 版本要求来自服务器自身声明的 ASP.NET Core 运行时版本
        var required = context.Server.RequiredRuntimeVersion;
        var actual = DotnetRuntimeListParser.HighestAspNetCore(runtimes, required);
        var runtimeSummary = string.Join(", ", runtimes.Select(r => $"{r.Name} {r.Version}"));
        // The install path recorded is the unconverted executable path, and the full runtime list
        // becomes the detail.
        return actual is not null
            ? ProbeResult.Installed(Prerequisite, actual.ToString(), runtimeSummary,
                context.Platform.DotnetExecutable(context.Server))
            : ProbeResult.Missing(Prerequisite,
                $"缺少 ASP.NET Core {required} 运行时；已安装：{(runtimeSummary.Length == 0 ? "无" : runtimeSummary)}");
    }
}
