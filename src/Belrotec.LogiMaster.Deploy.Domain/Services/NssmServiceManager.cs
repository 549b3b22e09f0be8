/*
 * Manages a Windows service for a deployed component by sending PowerShell scripts that call
 * Get-Service and NSSM through the context's channel, then reading the returned stdout and exit
 * code. GetStatusAsync drives every decision: start and stop both read it first and then poll it
 * to confirm the new state. EnsureDefinitionAsync builds one multi-line script that installs the
 * service only when it is missing and then rewrites every NSSM parameter, so running it again on
 * an existing service updates it in place. RestartAsync and RemoveAsync both run StopAsync first,
 * so a service that cannot be stopped makes them throw before anything else happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Installers.Windows;
using Belrotec.LogiMaster.Deploy.Parsing;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>Windows 服务管理（PowerShell + NSSM）。</summary>
[ExposeServices(typeof(IServiceManager), IncludeSelf = true)]
public class NssmServiceManager : IServiceManager, ITransientDependency
{
    public OsFamily Family => OsFamily.Windows;

    /// <summary>
    /// Converts forward slashes to backslashes before quoting, so layout paths written with '/'
    /// reach PowerShell in Windows form; use it only for paths, because a '/' in any other text
    /// would be changed too.
    /// </summary>
    private static string Q(CommandContext c, string value) => c.Platform.Quote(value.Replace('/', '\\'));
    /// <summary>
    /// Quoted path to the NSSM executable, invoked with the &amp; call operator so a path
    /// containing spaces still runs.
    /// </summary>
    private static string Nssm(CommandContext c) => Q(c, c.Layout.NssmExecutable);

    public async Task<ServiceStatus> GetStatusAsync(
        CommandContext context, string serviceName, CancellationToken cancellationToken)
    {
        // Prints a compact JSON object with the service's Status and StartType names when the
        // service exists, or the NOTINSTALLED marker otherwise; SilentlyContinue keeps a missing
        // service from failing the script.
        var script = "$s = Get-Service -Name " + context.Platform.Quote(serviceName) + " -ErrorAction SilentlyContinue; " +
                     "if ($s) { @{ state = $s.Status.ToString(); start = $s.StartType.ToString() } | ConvertTo-Json -Compress } else { Write-Output 'NOTINSTALLED' }";
        var result = await context.Channel.RunAsync(
            new ShellRequest(script, Timeout: TimeSpan.FromSeconds(60), UseElevation: false, CommandName: "ServiceStatus"), cancellationToken: cancellationToken);
        // Trimmed so the StartsWith check below is not thrown off by leading whitespace.
        var stdout = NssmOutputSanitizer.Clean(result.Stdout).Trim();
        // A failed run yields Unknown with stderr as the detail rather than an exception, so the
        // polling loops keep trying until their deadline.
        if (!result.IsSuccess)
        {
            return new ServiceStatus(ServiceState.Unknown, result.Stderr.Trim());
        }

        if (stdout.StartsWith("NOTINSTALLED"))
        {
            return new ServiceStatus(ServiceState.NotInstalled, null);
        }

        try
        {
            // Parsing starts at the first '{', so any text printed before the JSON is skipped; if
            // there is no '{', IndexOf returns -1, the slice throws, and the catch below reports
            // Unknown. Example: {"state":"Running","start":"Automatic"} gives Running with the
            // detail "Running, Automatic".
            using var doc = JsonDocument.Parse(stdout[stdout.IndexOf('{')..]);
            var state = doc.RootElement.GetProperty("state").GetString() ?? string.Empty;
            var start = doc.RootElement.TryGetProperty("start", out var s) ? s.GetString() : null;
            // Pending states map to Starting and Stopping, which the wait loops treat as not yet
            // done; any other name, such as Paused, falls to Unknown.
            var mapped = state switch
            {
                "Running" => ServiceState.Running,
                "Stopped" => ServiceState.Stopped,
                "StartPending" => ServiceState.Starting,
                "StopPending" => ServiceState.Stopping,
                _ => ServiceState.Unknown,
            };
            return new ServiceStatus(mapped, $"{state}, {start}");
        }
        catch (Exception ex)
        {
            // Any parse failure, including a missing state property, becomes Unknown with the
            // exception message and the raw output attached.
            return new ServiceStatus(ServiceState.Unknown, $"{ex.Message}: {stdout}");
        }
    }

    public async Task EnsureDefinitionAsync(
        CommandContext context, ServiceDefinition definition,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var nssm = Nssm(context);
        var svc = context.Platform.Quote(definition.ServiceName);
        // The script first creates the folder that holds the stdout log, then runs nssm install
        // only if Get-Service cannot find the service; each later nssm set overwrites one
        // parameter.
        var lines = new List<string>
        {
            $"New-Item -ItemType Directory -Force -Path {Q(context, System.IO.Path.GetDirectoryName(definition.StdoutLogPath.Replace('/', '\\'))!)} | Out-Null",
            $"if (-not (Get-Service -Name {svc} -ErrorAction SilentlyContinue)) {{ & {nssm} install {svc} {Q(context, definition.DotnetPath)}; if ($LASTEXITCODE -ne 0) {{ exit $LASTEXITCODE }} }}",
        };
        // Appends one nssm set line with each value quoted separately. Values are not
        // slash-converted here, so callers run paths through Replace themselves, while Arguments,
        // DisplayName and Description pass through unchanged.
        void Set(string parameter, params string[] values)
        {
            var valuesText = string.Join(" ", values.Select(v => context.Platform.Quote(v)));
            // 每个 nssm set 单独成句并检查退出码。
            lines.Add($"& {nssm} set {svc} {parameter} {valuesText}; if ($LASTEXITCODE -ne 0) {{ exit $LASTEXITCODE }}");
        }

        Set("Application", definition.DotnetPath.Replace('/', '\\'));
        Set("AppParameters", definition.Arguments);
        Set("AppDirectory", definition.WorkingDirectory.Replace('/', '\\'));
        if (definition.ExtraEnvironment.Count > 0)
        {
            // Each environment pair becomes one NAME=value argument; the line is skipped when
            // there are none.
            Set("AppEnvironmentExtra", definition.ExtraEnvironment.Select(kv => kv.Key + "=" + kv.Value).ToArray());
        }
        Set("AppStdout", definition.StdoutLogPath.Replace('/', '\\'));
        Set("AppStderr", definition.StderrLogPath.Replace('/', '\\'));
        // Rotation is on, including while the service runs, once a log reaches 31457280 bytes (30
        // × 1024 × 1024).
        Set("AppRotateFiles", "1");
        Set("AppRotateOnline", "1");
        Set("AppRotateBytes", "31457280");
        // Any exit restarts the process after RestartDelaySeconds converted to milliseconds: a
        // delay of 5 becomes 5000.
        Set("AppExit", "Default", "Restart");
        Set("AppRestartDelay", (definition.RestartDelaySeconds * 1000).ToString());
        Set("AppStopMethodConsole", "15000");
        Set("Start", "SERVICE_AUTO_START");
        Set("DisplayName", definition.DisplayName);
        Set("Description", definition.Description);

        // All lines run as one script joined by newlines; the first failing NSSM call exits with
        // its code, and that code is what the exception carries.
        var result = await context.Channel.RunAsync(new ShellRequest(
            string.Join(Environment.NewLine, lines),
            Timeout: TimeSpan.FromMinutes(2), UseElevation: false, CommandName: "EnsureService"), progress, cancellationToken);
        if (!result.IsSuccess)
        {
            throw new ChannelCommandFailedException(result.ExitCode, "nssm set " + definition.ServiceName);
        }
    }

    public async Task StartAsync(
        CommandContext context, string serviceName,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // An already Running service returns early with an info message, so a repeated start sends
        // no command.
        var status = await GetStatusAsync(context, serviceName, cancellationToken);
        if (status.State == ServiceState.Running)
        {
            progress.Report(CommandOutput.Info($"服务 {serviceName} 已在运行", "StartService"));
            return;
        }

        // The appended check turns a non-zero exit from nssm start into a failed result.
        var script = WinScript.Native(context, context.Layout.NssmExecutable, "start " + context.Platform.Quote(serviceName)) + "; if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }";
        var result = await context.Channel.RunAsync(new ShellRequest(
            script, Timeout: TimeSpan.FromMinutes(2), UseElevation: false, CommandName: "StartService"), progress, cancellationToken);
        if (!result.IsSuccess)
        {
            throw new ServiceStartFailedException(serviceName);
        }

        // The return of nssm start is not taken as proof; status is polled until Running or 60
        // seconds pass, and WaitForStateAsync throws ServiceStartFailedException on timeout.
        await WaitForStateAsync(context, serviceName, ServiceState.Running, TimeSpan.FromSeconds(60), cancellationToken);
    }

    public async Task StopAsync(
        CommandContext context, string serviceName, TimeSpan timeout,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var status = await GetStatusAsync(context, serviceName, cancellationToken);
        // StopPending and Unknown do not return here, so a stop command is still issued for them.
        if (status.State is ServiceState.NotInstalled or ServiceState.Stopped)
        {
            progress.Report(CommandOutput.Info($"服务 {serviceName} 未运行（{status.State}）", "StopService"));
            return;
        }

        // exit 0 discards the result of nssm stop; whether the stop worked is judged only by the
        // polling below.
        var script = WinScript.Native(context, context.Layout.NssmExecutable, "stop " + context.Platform.Quote(serviceName)) + "; exit 0";
        await context.Channel.RunAsync(new ShellRequest(
            script, Timeout: TimeSpan.FromMinutes(2), UseElevation: false, CommandName: "StopService"), progress, cancellationToken);

        // If Stopped is not seen within the caller's timeout, the process is force-killed by the
        // ProcessId that Win32_Service reports, and 30 more seconds of polling decide whether to
        // throw ServiceStopTimeoutException.
        if (!await TryWaitForStateAsync(context, serviceName, ServiceState.Stopped, timeout, cancellationToken))
        {
            progress.Report(CommandOutput.Warning($"服务 {serviceName} 未在 {timeout.TotalSeconds:F0} 秒内停止，强制结束进程", "StopService"));
            // Single quotes in the name are doubled so it stays inside the quoted filter value;
            // when no process id is found, taskkill is skipped and the script still exits 0.
            var kill = "$p = (Get-CimInstance Win32_Service -Filter \"Name='" + serviceName.Replace("'", "''") + "'\").ProcessId; if ($p) { & taskkill.exe /F /PID $p | Out-Null }; exit 0";
            await context.Channel.RunAsync(new ShellRequest(
                kill, Timeout: TimeSpan.FromSeconds(60), UseElevation: false, CommandName: "StopService"), progress, cancellationToken);
            if (!await TryWaitForStateAsync(context, serviceName, ServiceState.Stopped, TimeSpan.FromSeconds(30), cancellationToken))
            {
                throw new ServiceStopTimeoutException(serviceName);
            }
        }
    }

    public async Task RestartAsync(
        CommandContext context, string serviceName,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Stop gets a fixed 60-second grace period before its kill fallback; if stopping throws,
        // the start is never attempted.
        await StopAsync(context, serviceName, TimeSpan.FromSeconds(60), progress, cancellationToken);
        await StartAsync(context, serviceName, progress, cancellationToken);
    }

    public async Task RemoveAsync(
        CommandContext context, string serviceName,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // nssm remove runs only after the stop succeeds, and the confirm argument lets it proceed
        // without prompting.
        await StopAsync(context, serviceName, TimeSpan.FromSeconds(60), progress, cancellationToken);
        var script = WinScript.Native(context, context.Layout.NssmExecutable, "remove " + context.Platform.Quote(serviceName) + " confirm") + "; if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }";
        var result = await context.Channel.RunAsync(new ShellRequest(
            script, Timeout: TimeSpan.FromMinutes(1), UseElevation: false, CommandName: "RemoveService"), progress, cancellationToken);
        if (!result.IsSuccess)
        {
            throw new ChannelCommandFailedException(result.ExitCode, "nssm remove " + serviceName);
        }
    }

    public async Task<string> TailLogAsync(
        CommandContext context, string serviceName, string component, int lines, CancellationToken cancellationToken)
    {
        var serviceLogDir = Q(context, context.Layout.ServiceLogDir(component));
        var appLogDir = Q(context, context.Platform.Join(context.Layout.CurrentDir(component), "Logs"));
        // Prints the last lines of stdout.log and stderr.log from the service log folder when they
        // exist, then those of the most recently written *.txt under CurrentDir(component)/Logs,
        // each under a ===== name ===== header.
        var script =
            $"foreach ($f in @('stdout.log','stderr.log')) {{ $p = Join-Path {serviceLogDir} $f; if (Test-Path -LiteralPath $p) {{ Write-Output \"===== $f =====\"; Get-Content -LiteralPath $p -Tail {lines} -Encoding UTF8 }} }}; " +
            $"if (Test-Path -LiteralPath {appLogDir}) {{ $latest = Get-ChildItem -LiteralPath {appLogDir} -Filter *.txt | Sort-Object LastWriteTime -Descending | Select-Object -First 1; if ($latest) {{ Write-Output \"===== $($latest.Name) =====\"; Get-Content -LiteralPath $latest.FullName -Tail {lines} -Encoding UTF8 }} }}";
        var result = await context.Channel.RunAsync(new ShellRequest(
            script, Timeout: TimeSpan.FromSeconds(60), UseElevation: false, CommandName: "TailLog"), cancellationToken: cancellationToken);
        // Only stdout is returned and the exit code is not checked, so a failed run yields
        // whatever text was printed.
        return result.Stdout;
    }

    private async Task WaitForStateAsync(
        CommandContext context, string serviceName, ServiceState expected, TimeSpan timeout, CancellationToken ct)
    {
        if (!await TryWaitForStateAsync(context, serviceName, expected, timeout, ct))
        {
            // The exception type follows the awaited state: Running maps to a start failure, and
            // any other state to a stop timeout.
            throw expected == ServiceState.Running
                ? new ServiceStartFailedException(serviceName)
                : new ServiceStopTimeoutException(serviceName);
        }
    }

    /// <summary>
    /// Polls GetStatusAsync every 2 seconds until the state matches or the deadline passes; a
    /// 60-second timeout allows at most about 30 polls. A zero timeout returns false without
    /// polling, the deadline is checked only between polls, and cancellation surfaces as an
    /// exception from Task.Delay.
    /// </summary>
    private async Task<bool> TryWaitForStateAsync(
        CommandContext context, string serviceName, ServiceState expected, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var status = await GetStatusAsync(context, serviceName, ct);
            if (status.State == expected)
            {
                return true;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }

        return false;
    }
}
