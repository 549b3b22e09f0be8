/*
 * Builds PowerShell fragments for Windows installs, quoting values through the context's platform.
 * RunInstaller starts an installer, waits for it and maps its exit code to success or failure.
 * EnsureVcRedist puts a registry check in front of RunInstaller so an already-installed runtime is
 * skipped.
 */
using Belrotec.LogiMaster.Deploy.Commands;

namespace Belrotec.LogiMaster.Deploy.Installers.Windows;

/// <summary>Windows 安装脚本片段。</summary>
internal static class WinScript
{
    /// <summary>
    /// 用当前 Windows 身份名中的域部分补写 USERDOMAIN 并输出。
    /// </summary>
    public const string FixUserDomainScript = "$env:USERDOMAIN = ([Security.Principal.WindowsIdentity]::GetCurrent().Name -split '\\\\', 2)[0]; Write-Output \"USERDOMAIN=$env:USERDOMAIN\"; ";

    /// <summary>按平台规则加引号；路径分隔符统一为反斜杠。</summary>
    public static string Q(CommandContext c, string value) => c.Platform.Quote(value.Replace('/', '\\'));

    public static string RunInstaller(CommandContext c, string exe, IEnumerable<string> args, IEnumerable<int> successExitCodes)
    {
        // Arguments are quoted as given, without Q's slash conversion, so only the executable path
        // gets backslashes.
        var argList = string.Join(",", args.Select(a => c.Platform.Quote(a)));
        // An empty success list becomes 0, so a plain zero exit still counts as success.
        var codes = string.Join(",", successExitCodes.DefaultIfEmpty(0));
        // A listed exit code ends the script with 0; any other code is re-raised as the script's
        // own exit code, so 1603 stays 1603 for the caller.
        return $"$p = Start-Process -FilePath {Q(c, exe)} -ArgumentList @({argList}) -Wait -PassThru; " +
               $"if ($p.ExitCode -in @({codes})) {{ Write-Output \"installer exit $($p.ExitCode)\"; exit 0 }} else {{ Write-Error \"installer exit $($p.ExitCode)\"; exit $p.ExitCode }}";
    }

    /// <summary>
    /// 运行原生程序，把错误流记录转成消息文本，与标准输出一并输出。
    /// </summary>
    public static string Native(CommandContext c, string exe, string arguments)
        => $"& {{ $ErrorActionPreference = 'Continue'; & {Q(c, exe)} {arguments} 2>&1 | ForEach-Object {{ if ($_ -is [System.Management.Automation.ErrorRecord]) {{ $_.Exception.Message }} else {{ $_ }} }} }} | Out-String | Write-Output";

    /// <summary>
    /// 安装 VC++ 运行库，注册表显示已安装时跳过。退出码 0、1638、1641、3010 视为成功。
    /// </summary>
    public static string EnsureVcRedist(CommandContext c, string remoteExe)
        => "$installed = (Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64' -ErrorAction SilentlyContinue).Installed; " +
           "if ($installed -eq 1) { Write-Output 'VC++ runtime present'; exit 0 }; " +
           RunInstaller(c, remoteExe, ["/install", "/quiet", "/norestart"], [0, 1638, 1641, 3010]);
}
