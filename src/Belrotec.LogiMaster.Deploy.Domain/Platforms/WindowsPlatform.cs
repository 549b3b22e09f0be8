/*
 * Supplies the Windows behaviour of the platform abstraction: slash-based path joining, PowerShell
 * quoting, and PowerShell snippets for directories, archives, hashing, probes and running dotnet.
 * Snippets are plain strings. WrapScript adds encoding, stop-on-error and exit-code handling
 * around a body, and BuildInvocation or BuildFileInvocation turn the result into a powershell.exe
 * command line. Paths stay forward-slashed until a script converts them to backslashes.
 */
using System;
using System.Linq;
using System.Text;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Platforms;

/// <summary>Windows 实现：回传包为 zip，远程执行用 powershell，外壳为 nssm。</summary>
public class WindowsPlatform : IPlatform, ITransientDependency
{
    /// <summary>Windows 机上 .NET 宿主恒固定为此路径，徽章与脚本直接写死同一绝对路径，
    /// 不做任何探测（与约定一致，删除 dotnet.exe 是已知风险项）。</summary>
    public const string DefaultDotnetPath = "C:/Program Files/dotnet/dotnet.exe";

    private const string PowerShellExe = "powershell.exe";

    public OsFamily Family => OsFamily.Windows;

    public PackageTransportFormat PackageFormat => PackageTransportFormat.Zip;

    public string ArchiveExtension => ".zip";

    public string ScriptFileExtension => ".ps1";

    public int MaxInlineCommandLength => 6000;

    /// <summary>
    /// Drops null or empty segments, converts backslashes and trims slashes in each part, then
    /// restores a leading slash taken from the first non-empty segment. Join("/mnt/", "a\b", "")
    /// gives /mnt/a/b, Join("D:/x", "y") gives D:/x/y, and all-empty input gives an empty string.
    /// </summary>
    public string Join(params string[] segments)
    {
        var parts = segments
            .Where(s => !string.IsNullOrEmpty(s))
            .Select(s => s.Replace('\\', '/').Trim('/'))
            .ToList();
        if (parts.Count == 0)
        {
            return string.Empty;
        }

        // 保留首段的绝对路径标记：Linux 绝对路径是 "/mnt/"，Windows 盘符是 "D:/"。
        var leading = segments.First(s => !string.IsNullOrEmpty(s)).Replace('\\', '/');
        var joined = string.Join("/", parts);
        return leading.StartsWith("/") ? "/" + joined : joined;
    }

    /// <summary>
    /// Produces a PowerShell single-quoted literal, in which nothing expands and a quote is escaped
    /// by doubling, so O'Neil becomes 'O''Neil'.
    /// </summary>
    public string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    public string WrapScript(string body, bool useElevation)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[Console]::OutputEncoding = [System.Text.Encoding]::UTF8");
        sb.AppendLine("$OutputEncoding = [System.Text.Encoding]::UTF8");
        sb.AppendLine("$ProgressPreference = 'SilentlyContinue'");
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        // Stop makes errors terminating, so the catch turns any failure into a stderr message and
        // exit 1. Otherwise the exit code of the last native command is propagated, or 0 when no
        // native command set one.
        sb.AppendLine("try {");
        sb.AppendLine(body);
        sb.AppendLine("} catch {");
        sb.AppendLine("  [Console]::Error.WriteLine($_.Exception.Message)");
        sb.AppendLine("  exit 1");
        sb.AppendLine("}");
        sb.AppendLine(@"if ($LASTEXITCODE -is [int]) { exit $LASTEXITCODE } else { exit 0 }");
        return sb.ToString();
    }

    public ShellInvocation BuildInvocation(string wrappedScript, bool useElevation)
    {
        // -EncodedCommand 接 base64(UTF-16LE)，彻底规避引号与转义问题。
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrappedScript));
        var arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}";
        return new ShellInvocation(PowerShellExe, arguments, $"{PowerShellExe} {arguments}");
    }

    public ShellInvocation BuildFileInvocation(string remoteScriptPath, bool useElevation)
    {
        // The script path is converted to backslashes and wrapped in double quotes for -File
        // rather than passed through Quote.
        var native = remoteScriptPath.Replace('/', '\\');
        var arguments = $@"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File ""{native}""";
        return new ShellInvocation(PowerShellExe, arguments, $"{PowerShellExe} {arguments}");
    }

    // .NET 宿主恒固定为 DefaultDotnetPath 这一绝对路径，不做探测与兜底。
    public string DotnetExecutable(ServerEntry server) => DefaultDotnetPath;

    /// <summary>
    /// Prints one compressed JSON object; fields with no Windows value (idLike, glibc) are empty
    /// strings, and isAdmin reflects whether the current identity is in the Administrator role.
    /// </summary>
    public string OsInfoScript() => @"$os = Get-CimInstance Win32_OperatingSystem
$identity = [Security.Principal.WindowsIdentity]::GetCurrent()
$principal = New-Object Security.Principal.WindowsPrincipal($identity)
$isAdmin = $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
$info = [ordered]@{
  family = 'Windows'
  name = $os.Caption
  version = $os.Version
  build = [string]$os.BuildNumber
  id = 'windows'
  idLike = ''
  arch = $os.OSArchitecture
  hostname = $env:COMPUTERNAME
  time = (Get-Date).ToString('o')
  user = $identity.Name
  isAdmin = [bool]$isAdmin
  glibc = ''
}
$info | ConvertTo-Json -Compress";

    /// <summary>
    /// Example: if D:/deploy/lm/_staging does not exist yet, the loop climbs to D:\deploy,
    /// Split-Path -Qualifier yields D:, and the free bytes of D:\ are printed.
    /// </summary>
    public string DiskFreeScript(string directory)
        // 目录自身可能不存在；向上取最近的已存在祖先所在盘符。
        => "$d = " + Quote(directory.Replace('/', '\\')) + "; while (-not (Test-Path -LiteralPath $d)) { $d = Split-Path -Parent $d; if ([string]::IsNullOrEmpty($d)) { break } }; if ([string]::IsNullOrEmpty($d)) { Write-Output 0 } else { (New-Object IO.DriveInfo((Split-Path -Qualifier $d) + '\\')).AvailableFreeSpace }";

    /// <summary>
    /// -Force also creates missing parents and does not fail when the directory already exists.
    /// </summary>
    public string MkdirScript(string directory)
        => $"New-Item -ItemType Directory -Force -Path {Quote(directory.Replace('/', '\\'))} | Out-Null";

    /// <summary>
    /// A missing directory is a no-op rather than an error.
    /// </summary>
    public string RemoveDirectoryScript(string directory)
        => $"if (Test-Path -LiteralPath {Quote(directory.Replace('/', '\\'))}) {{ Remove-Item -LiteralPath {Quote(directory.Replace('/', '\\'))} -Recurse -Force }}";

    public string ExtractScript(string archivePath, string targetDirectory)
    {
        var archive = Quote(archivePath.Replace('/', '\\'));
        var target = Quote(targetDirectory.Replace('/', '\\'));
        // 优先用系统自带的 tar.exe（走 System32 避开 PATH 上的其他 tar）；不存在时退回 Expand-Archive。
        // 失败退出码必须透传。
        return "New-Item -ItemType Directory -Force -Path " + target + " | Out-Null; " +
               $"$tar = Join-Path $env:SystemRoot 'System32\\tar.exe'; " +
               $"if (Test-Path -LiteralPath $tar) {{ & $tar -xf {archive} -C {target}; if ($LASTEXITCODE -ne 0) {{ exit $LASTEXITCODE }} }} " +
               $"else {{ Expand-Archive -LiteralPath {archive} -DestinationPath {target} -Force }}";
    }

    /// <summary>
    /// Copies the contents of the source rather than the folder itself into the target, overwriting
    /// existing files; a missing source is skipped.
    /// </summary>
    public string CopyOverlayScript(string sourceDirectory, string targetDirectory)
    {
        var source = Quote(sourceDirectory.Replace('/', '\\'));
        var target = Quote(targetDirectory.Replace('/', '\\'));
        return $"if (Test-Path -LiteralPath {source}) {{ Copy-Item -Path ({source} + '\\*') -Destination {target} -Recurse -Force }}";
    }

    /// <summary>
    /// Get-FileHash returns uppercase hex; it is lowered here so callers compare against the
    /// lowercase form.
    /// </summary>
    public string Sha256Script(string filePath)
        => $"(Get-FileHash -Algorithm SHA256 -LiteralPath {Quote(filePath.Replace('/', '\\'))}).Hash.ToLower()";

    /// <summary>
    /// Redirects are not followed and each request waits at most 5 seconds, so a 3xx response
    /// reports its own status code.
    /// </summary>
    public string HttpStatusScript(string url)
        // 每条路径都输出一行整数状态码；拿不到响应时输出 0。
        => "try { $r = Invoke-WebRequest -UseBasicParsing -MaximumRedirection 0 -TimeoutSec 5 -Uri " + Quote(url) + @" -ErrorAction Stop; Write-Output ([int]$r.StatusCode) } catch { if ($_.Exception.Response) { Write-Output ([int]$_.Exception.Response.StatusCode) } else { Write-Output 0 } }";

    /// <summary>
    /// Prints TCP_OK or TCP_FAIL for callers to match on, and disposes the client either way.
    /// </summary>
    public string TcpProbeScript(string host, int port)
        => $"$c = New-Object Net.Sockets.TcpClient; try {{ $c.Connect({Quote(host)}, {port}); Write-Output 'TCP_OK' }} catch {{ Write-Output 'TCP_FAIL' }} finally {{ $c.Dispose() }}";

    /// <summary>
    /// -Force overwrites an existing target file.
    /// </summary>
    public string CopyFileScript(string sourceFile, string targetFile)
        => $"Copy-Item -LiteralPath {Quote(sourceFile.Replace('/', '\\'))} -Destination {Quote(targetFile.Replace('/', '\\'))} -Force";

    /// <summary>
    /// The working directory is set first so the DLL name resolves relative to it; dotnet's exit
    /// code becomes the script's exit code.
    /// </summary>
    public string RunDotnetScript(string workingDirectory, string dotnetPath, string dll)
        => $"Set-Location -LiteralPath {Quote(workingDirectory.Replace('/', '\\'))}; & {Quote(dotnetPath.Replace('/', '\\'))} {Quote(dll)}; exit $LASTEXITCODE";

    /// <summary>
    /// Example: when current is a junction to versions/s1, its contents are copied into versionDir.
    /// /E includes subfolders, and the other switches suppress the file, directory, header,
    /// summary, class, size and progress output.
    /// </summary>
    public string CopyVersionFromCurrentScript(string currentDir, string versionDir)
    {
        var source = Quote(currentDir.Replace('/', '\\'));
        var target = Quote(versionDir.Replace('/', '\\'));
        // current 为 symlink/junction 时取其目标，否则取自身；再用 robocopy（Windows 内置）复制。
        // robocopy 退出码 0-7 为成功，>=8 才是失败。
        return $"$src = (Get-Item -LiteralPath {source}).Target; if (-not $src) {{ $src = {source} }}; " +
               $"New-Item -ItemType Directory -Force -Path {target} | Out-Null; " +
               $"& robocopy.exe $src {target} /E /NFL /NDL /NJH /NJS /NC /NS /NP | Out-Null; if ($LASTEXITCODE -ge 8) {{ exit $LASTEXITCODE }} else {{ exit 0 }}";
    }

    public string ChangeOwnerScript(string directory, string user)
        // Windows 的权限模型是 ACL，不是 POSIX 所有者/组。无对等动作，原样返空让调用方跳过，
        // 而不是用 icacls 猜——猜错等于把运行服务的账户撤掉。
        => string.Empty;
}
