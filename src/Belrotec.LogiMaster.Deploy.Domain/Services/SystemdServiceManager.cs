/*
 * Manages a Linux service for a deployed component through systemd. SystemdUnitRenderer turns a
 * ServiceDefinition into unit file text and gives its fixed path; SystemdServiceManager uploads
 * that text, installs it and drives systemctl through shell scripts sent over the context's
 * channel. Status comes from the unit file's presence plus systemctl is-active and is-enabled, and
 * start, stop and the wait helper decide by polling it. Commands that change the system run with
 * sudo when the server's UseSudo is set, while status queries run without it. Docker containers
 * carrying a logimaster.deploy label of 1 are removed on install and stopped when the unit file is
 * missing.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>
/// Builds systemd unit text; units always live under /etc/systemd/system, named after the service.
/// </summary>
public static class SystemdUnitRenderer
{
    public static string UnitPath(string serviceName) => "/etc/systemd/system/" + serviceName + ".service";

    /// <summary>
    /// Values are inserted as given, with \n line endings; ExecStart runs DotnetPath on
    /// WorkingDirectory joined to EntryDll with the given URLs in the Production environment.
    /// Example: WorkingDirectory /srv/a and EntryDll App.dll give the argument /srv/a/App.dll.
    /// </summary>
    public static string Render(ServiceDefinition d)
    {
        var sb = new StringBuilder();
        sb.Append("[Unit]\n");
        sb.Append($"Description={d.Description}\n");
        sb.Append("After=network.target\n");
        sb.Append("\n[Service]\n");
        sb.Append($"WorkingDirectory={d.WorkingDirectory}\n");
        sb.Append($"ExecStart={d.DotnetPath} {d.WorkingDirectory}/{d.EntryDll} --urls=\"{d.Urls}\" --environment=Production\n");
        // Restart=always with RestartSec makes systemd relaunch the process after any exit,
        // waiting RestartDelaySeconds first.
        sb.Append("Restart=always\n");
        sb.Append($"RestartSec={d.RestartDelaySeconds}\n");
        sb.Append($"SyslogIdentifier={d.ServiceName}\n");
        // A null RunAsUser runs the service as root.
        sb.Append($"User={d.RunAsUser ?? "root"}\n");
        foreach (var kv in d.ExtraEnvironment)
        {
            // One Environment= line is written per extra variable.
            sb.Append($"Environment={kv.Key}={kv.Value}\n");
        }

        sb.Append("\n[Install]\n");
        sb.Append("WantedBy=multi-user.target\n");
        return sb.ToString();
    }
}

/// <summary>Linux 目标服务管理（systemd）。</summary>
[ExposeServices(typeof(IServiceManager), IncludeSelf = true)]
public class SystemdServiceManager : IServiceManager, ITransientDependency
{
    public OsFamily Family => OsFamily.Linux;

    /// <summary>
    /// A docker inspect Go template that prints the value of the logimaster.deploy label; this is
    /// not an interpolated string, so the doubled braces reach docker unchanged as its template
    /// syntax.
    /// </summary>
    private const string ManagedLabelFormat = "{{index .Config.Labels \"logimaster.deploy\"}}";

    public async Task<ServiceStatus> GetStatusAsync(
        CommandContext context, string serviceName, CancellationToken cancellationToken)
    {
        var quoted = context.Platform.Quote(serviceName);
        // A missing unit file means NotInstalled regardless of systemd state; otherwise '|| true'
        // keeps a non-zero is-active or is-enabled result from ending the script, and one line
        // such as ACTIVE=active|ENABLED=enabled is printed.
        var script =
            $"if [ ! -f {context.Platform.Quote(SystemdUnitRenderer.UnitPath(serviceName))} ]; then echo NOTINSTALLED; exit 0; fi\n" +
            $"a=$(systemctl is-active {quoted} 2>/dev/null || true); e=$(systemctl is-enabled {quoted} 2>/dev/null || true); echo \"ACTIVE=$a|ENABLED=$e\"";
        var result = await context.Channel.RunAsync(new ShellRequest(
            script, Timeout: TimeSpan.FromSeconds(60), UseElevation: false, CommandName: "ServiceStatus"), cancellationToken: cancellationToken);
        // The exit code is not checked; an empty or unexpected reply leaves ACTIVE empty, which
        // maps to Unknown.
        var stdout = result.Stdout.Trim();
        if (stdout.StartsWith("NOTINSTALLED"))
        {
            return new ServiceStatus(ServiceState.NotInstalled, null);
        }

        var active = Value(stdout, "ACTIVE");
        // A failed unit maps to Failed, which StopAsync treats the same as Stopped.
        var mapped = active switch
        {
            "active" => ServiceState.Running,
            "inactive" => ServiceState.Stopped,
            "activating" => ServiceState.Starting,
            "deactivating" => ServiceState.Stopping,
            "failed" => ServiceState.Failed,
            _ => ServiceState.Unknown,
        };
        return new ServiceStatus(mapped, $"{active}, {Value(stdout, "ENABLED")}");
    }

    public async Task EnsureDefinitionAsync(
        CommandContext context, ServiceDefinition definition,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // The unit text is uploaded to the staging folder first, then moved into place by a
        // separate script that may run with sudo.
        var unit = SystemdUnitRenderer.Render(definition);
        var staging = context.Platform.Join(context.Layout.StagingDir, definition.ServiceName + ".service");
        await context.Channel.UploadTextAsync(unit, staging, cancellationToken);
        var q = (string s) => context.Platform.Quote(s);
        // mkdir creates the component's service log folder; install -m 644 copies the unit with
        // mode 644, and the staging copy is removed only if that succeeds; daemon-reload runs
        // before enable so systemd sees the new or changed unit; finally a Docker container of the
        // same name whose label is 1 is removed.
        var script =
            $"mkdir -p {q(context.Platform.Join(context.Layout.ServiceLogDir(ComponentOf(context, definition)), string.Empty).TrimEnd('/'))}\n" +
            $"install -m 644 {q(staging)} {q(SystemdUnitRenderer.UnitPath(definition.ServiceName))} && rm -f {q(staging)}\n" +
            $"systemctl daemon-reload && systemctl enable {q(definition.ServiceName)} >/dev/null 2>&1\n" +
            $"if command -v docker >/dev/null 2>&1 && [ \"$(docker inspect -f {q(ManagedLabelFormat)} {q(definition.ServiceName)} 2>/dev/null)\" = \"1\" ]; then docker rm -f {q(definition.ServiceName)} >/dev/null; echo {q("removed docker container " + definition.ServiceName)}; fi";
        var result = await context.Channel.RunAsync(new ShellRequest(
            script, Timeout: TimeSpan.FromMinutes(2),
            UseElevation: context.Server.UseSudo, CommandName: "EnsureService"), progress, cancellationToken);
        if (!result.IsSuccess)
        {
            throw new ChannelCommandFailedException(result.ExitCode, "install unit " + definition.ServiceName);
        }

        progress.Report(CommandOutput.Info("已写入 " + SystemdUnitRenderer.UnitPath(definition.ServiceName), "EnsureService"));
    }

    /// <summary>
    /// Takes the second-to-last segment of WorkingDirectory as the component, falling back to the
    /// service name when there are fewer than two segments. Example: /opt/releases/prod/api/1.2.0/
    /// is trimmed, split, and yields api.
    /// </summary>
    private static string ComponentOf(CommandContext context, ServiceDefinition d)
    {
        // releases/<env>/<component>/<version>
        var parts = d.WorkingDirectory.TrimEnd('/').Split('/');
        return parts.Length >= 2 ? parts[^2] : d.ServiceName;
    }

    public async Task StartAsync(
        CommandContext context, string serviceName,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var status = await GetStatusAsync(context, serviceName, cancellationToken);
        if (status.State == ServiceState.Running)
        {
            progress.Report(CommandOutput.Info($"服务 {serviceName} 已在运行", "StartService"));
            return;
        }

        // The exit code of systemctl start is checked, and Running must then be seen within 60
        // seconds; either failure throws ServiceStartFailedException.
        var script = "systemctl start " + context.Platform.Quote(serviceName);
        var result = await context.Channel.RunAsync(new ShellRequest(
            script, Timeout: TimeSpan.FromMinutes(2),
            UseElevation: context.Server.UseSudo, CommandName: "StartService"), progress, cancellationToken);
        if (!result.IsSuccess)
        {
            throw new ServiceStartFailedException(serviceName);
        }

        if (!await TryWaitForStateAsync(context, serviceName, ServiceState.Running, TimeSpan.FromSeconds(60), cancellationToken))
        {
            throw new ServiceStartFailedException(serviceName);
        }
    }

    public async Task StopAsync(
        CommandContext context, string serviceName, TimeSpan timeout,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var status = await GetStatusAsync(context, serviceName, cancellationToken);
        // With no unit file, the only thing that may still be running is a labelled container of
        // the same name.
        if (status.State == ServiceState.NotInstalled)
        {
            // 兼容旧版本：旧版以 Docker 容器运行，遗留的容器会继续占用端口和日志文件，需要一并停止。
            var q = (string s) => context.Platform.Quote(s);
            // docker stop gets the caller's timeout in whole seconds, at least 1: 0.5 s becomes 1
            // and 90 s stays 90. CONTAINER_STOPPED is echoed only when a labelled container was
            // found, and it selects the message below.
            var legacy = $"if command -v docker >/dev/null 2>&1 && [ \"$(docker inspect -f {q(ManagedLabelFormat)} {q(serviceName)} 2>/dev/null)\" = \"1\" ]; then docker stop -t {(int)Math.Max(1, timeout.TotalSeconds)} {q(serviceName)} >/dev/null 2>&1 || true; echo CONTAINER_STOPPED; fi";
            // The channel timeout exceeds docker's stop wait by 30 seconds.
            var legacyResult = await context.Channel.RunAsync(new ShellRequest(
                legacy, Timeout: timeout + TimeSpan.FromSeconds(30),
                UseElevation: context.Server.UseSudo, CommandName: "StopService"), progress, cancellationToken);
            progress.Report(CommandOutput.Info(
                legacyResult.Stdout.Contains("CONTAINER_STOPPED")
                    ? $"服务 {serviceName} 未安装，已停止旧的 Docker 容器 {serviceName}"
                    : $"服务 {serviceName} 未运行（{status.State}）",
                "StopService"));
            return;
        }

        // A Failed unit counts as not running, so no stop command is sent.
        if (status.State is ServiceState.Stopped or ServiceState.Failed)
        {
            progress.Report(CommandOutput.Info($"服务 {serviceName} 未运行（{status.State}）", "StopService"));
            return;
        }

        // '|| true' ignores the exit status of systemctl stop; the outcome is decided by polling
        // for Stopped or Failed within the caller's timeout.
        var script = "systemctl stop " + context.Platform.Quote(serviceName) + " || true";
        await context.Channel.RunAsync(new ShellRequest(
            script, Timeout: timeout + TimeSpan.FromSeconds(30),
            UseElevation: context.Server.UseSudo, CommandName: "StopService"), progress, cancellationToken);

        if (!await TryWaitForStateAsync(context, serviceName, ServiceState.Stopped, timeout, cancellationToken, ServiceState.Failed))
        {
            throw new ServiceStopTimeoutException(serviceName);
        }
    }

    public async Task RestartAsync(
        CommandContext context, string serviceName,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Stop gets a fixed 60-second timeout; if it throws, the start is never attempted.
        await StopAsync(context, serviceName, TimeSpan.FromSeconds(60), progress, cancellationToken);
        await StartAsync(context, serviceName, progress, cancellationToken);
    }

    public async Task RemoveAsync(
        CommandContext context, string serviceName,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        var q = (string s) => context.Platform.Quote(s);
        // disable --now stops and disables the unit in one step, and its errors are ignored, so
        // removing an unknown service still deletes any unit file and reloads systemd; the result
        // of the run is not inspected.
        var script =
            $"systemctl disable --now {q(serviceName)} >/dev/null 2>&1 || true; rm -f {q(SystemdUnitRenderer.UnitPath(serviceName))}; systemctl daemon-reload";
        await context.Channel.RunAsync(new ShellRequest(
            script, Timeout: TimeSpan.FromMinutes(2),
            UseElevation: context.Server.UseSudo, CommandName: "RemoveService"), progress, cancellationToken);
    }

    public async Task<string> TailLogAsync(
        CommandContext context, string serviceName, string component, int lines, CancellationToken cancellationToken)
    {
        var q = (string s) => context.Platform.Quote(s);
        var appLogDir = context.Platform.Join(context.Layout.CurrentDir(component), "Logs");
        var script =
            $"echo {q("===== journalctl -u " + serviceName + " =====")}; journalctl -u {q(serviceName)} -n {lines} --no-pager -o short-iso 2>&1 || true\n" +
            $"f=$(ls -t {q(appLogDir)}/*.txt 2>/dev/null | head -n1 || true); if [ -n \"$f\" ]; then echo \"===== $f =====\"; tail -n {lines} \"$f\"; fi";
        var result = await context.Channel.RunAsync(new ShellRequest(
            script, Timeout: TimeSpan.FromSeconds(60),
            UseElevation: context.Server.UseSudo, CommandName: "TailLog"), cancellationToken: cancellationToken);
        // Only stdout is returned; journalctl errors are folded into it by 2>&1.
        return result.Stdout;
    }

    /// <summary>
    /// Polls every 2 seconds until the status matches the expected state or, when given,
    /// alsoAccept; StopAsync passes Failed here. A zero or negative timeout returns false at once,
    /// and cancellation surfaces as an exception from Task.Delay.
    /// </summary>
    private async Task<bool> TryWaitForStateAsync(
        CommandContext context, string serviceName, ServiceState expected, TimeSpan timeout, CancellationToken ct,
        ServiceState? alsoAccept = null)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var status = await GetStatusAsync(context, serviceName, ct);
            if (status.State == expected || (alsoAccept is not null && status.State == alsoAccept))
            {
                return true;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }

        return false;
    }

    /// <summary>
    /// Splits a line such as ACTIVE=active|ENABLED=enabled on '|' and returns the trimmed text
    /// after the first '=' of the part whose name matches exactly; key ENABLED gives enabled, and
    /// an absent key gives an empty string.
    /// </summary>
    private static string Value(string line, string key)
    {
        foreach (var part in line.Split('|'))
        {
            var idx = part.IndexOf('=');
            if (idx > 0 && part[..idx] == key)
            {
                return part[(idx + 1)..].Trim();
            }
        }

        return string.Empty;
    }
}
