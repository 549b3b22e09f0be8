namespace Belrotec.LogiMaster.Deploy.Updates;

/// <summary>
/// 生成应用更新的 PowerShell 脚本（仅 Windows）：等待当前进程退出，把更新包解压覆盖到程序目录，再启动程序。
/// </summary>
public static class UpdateApplier
{
    public static string BuildScript(int processId, string zipPath, string baseDirectory, string exePath)
    {
        static string Q(string value) => "'" + value.Replace("'", "''") + "'";
        // $PID is PowerShell's own process id, so the waited-for id is written in as a literal.
        return string.Join("\r\n",
            "$ErrorActionPreference = 'Stop'",
            $"while (Get-Process -Id {processId} -ErrorAction SilentlyContinue) {{ Start-Sleep -Milliseconds 300 }}",
            $"Expand-Archive -LiteralPath {Q(zipPath)} -DestinationPath {Q(baseDirectory)} -Force",
            $"Start-Process -FilePath {Q(exePath)} -WorkingDirectory {Q(baseDirectory)}",
            "");
    }
}
