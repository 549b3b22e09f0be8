/*
 * Shared probe for components running as Windows services. The script takes the first
 * Win32_Service matching the subclass pattern, extracts the executable path from its command line,
 * and runs it with the version argument. It prints one FOUND line with SERVICE, STATE, EXE and
 * VERSION fields. Parse turns that line into Installed only when the service is running.
 */
using System.Text.RegularExpressions;
using Belrotec.LogiMaster.Deploy.Commands;

namespace Belrotec.LogiMaster.Deploy.Probes.Windows;

/// <summary>Windows 服务类探测骨架:按服务名查找服务,读取运行状态与可执行文件版本。</summary>
public abstract class WindowsServiceProbeBase : ScriptProbeBase
{
    /// <summary>服务名匹配模式(Win32_Service LIKE 的模式字符串)。</summary>
    protected abstract string ServiceNamePattern { get; }

    /// <summary>探可执行文件版本的参数(pg 用 <c>--version</c>;mysql/redis 亦支持)。</summary>
    protected abstract string VersionArgument { get; }

    /// <summary>
    /// The .exe path is taken from PathName with or without a leading quote, so trailing arguments
    /// are dropped. CR, LF and pipe characters in the version text become spaces, which keeps
    /// ValueOf's split on '|' intact.
    /// </summary>
    protected override string BuildScript(CommandContext context)
    {
        // 只读:Get-CimInstance Win32_Service + 可选 --version;缺失时输出 MISSING
        return $"$svc = Get-CimInstance Win32_Service -Filter \"Name LIKE '{ServiceNamePattern}'\" | " +
               $"Select-Object -First 1; if (-not $svc) {{ Write-Output 'MISSING'; exit 0 }}; " +
               $"$exe = ''; if ($svc.PathName -match '^\"?([^\"]+?\\.exe)') {{ $exe = $Matches[1] }}; " +
               $"$ver = ''; if ($exe -and (Test-Path -LiteralPath $exe)) {{ try {{ $ver = (& $exe {VersionArgument} 2>&1 | Out-String).Trim() }} catch {{ $ver = '' }} }}; " +
               $"Write-Output ('FOUND|SERVICE=' + $svc.Name + '|STATE=' + $svc.State + '|EXE=' + $exe + '|VERSION=' + ($ver -replace '[\\r\\n|]', ' '))";
    }

    protected override ProbeResult Parse(string stdout, CommandContext context)
    {
        if (!stdout.StartsWith("FOUND"))
        {
            return ProbeResult.Missing(Prerequisite);
        }

        var state = ValueOf(stdout, "STATE");
        var exe = ValueOf(stdout, "EXE");
        var version = ExtractVersion(ValueOf(stdout, "VERSION"));
        var serviceName = ValueOf(stdout, "SERVICE");

        // A found but stopped service is an Error, not Missing, and it still reports its version
        // and executable.
        if (!state.Equals("Running", StringComparison.OrdinalIgnoreCase))
        {
            return ProbeResult.Error(Prerequisite, $"服务 {serviceName} 状态 {state}", version, exe);
        }

        return ProbeResult.Installed(Prerequisite, version, $"服务 {serviceName} 运行中", exe);
    }

    /// <summary>从版本输出中截取首个点分版本号;未找到时返回 <see langword="null"/>。</summary>
    protected virtual string? ExtractVersion(string text)
    {
        // Example: mysqld Ver 8.0.36 for Win64 yields 8.0.36. A lone 8 does not match, because at
        // least one dot is required.
        var match = Regex.Match(text, @"\d+(?:\.\d+)+");
        return match.Success ? match.Value : null;
    }
}
