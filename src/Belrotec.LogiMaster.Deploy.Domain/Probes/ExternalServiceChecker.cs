/*
 * Probes a database or cache prerequisite on a target server in two stages and turns the shell
 * output into a ServiceCheckResult. CheckAsync fills in defaults and runs the platform's TCP probe
 * script over the context's channel. Unless the output contains TCP_OK, it stops there with an
 * unreachable result. It then builds a login script for the platform: PowerShell on Windows, a
 * POSIX shell script otherwise. That script exits 0 on every path and reports through a first
 * stdout line starting with NOCLIENT, AUTH_OK|VERSION= or AUTH_FAIL|. Both scripts go through
 * RunAsync, so they share the timeout, the elevation rule and the step name.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Probes;

/// <summary>数据库/缓存外部服务的联通性探测。
///
/// 探测两层：
/// 1. TCP 端口可达（任何平台通用）；
/// 2. 有服务器上的官方客户端则用配置的账号真做一次认证——
///    PostgreSQL `psql`、MySQL `mysql`、Redis `redis-cli`。
///    服务器上没有客户端则只报端口结论并注明"未验证账号"。</summary>
public class ExternalServiceChecker : ITransientDependency
{
    public virtual async Task<ServiceCheckResult> CheckAsync(
        CommandContext context,
        Prerequisite prerequisite,
        ServerPrerequisite config,
        CancellationToken cancellationToken)
    {
        // Only kinds with a network endpoint are accepted; any other kind is treated as a caller
        // error, not as a failed check.
        if (!ServerPrerequisite.HasEndpoint(prerequisite))
        {
            throw new ArgumentOutOfRangeException(nameof(prerequisite), prerequisite, "只支持数据库与缓存");
        }

        var effective = config.WithDefaults();
        var host = effective.Host;
        // Port!.Value throws InvalidOperationException if the defaulted config still has no port.
        var port = effective.Port!.Value;
        var endpoint = $"{host}:{port}";

        // The TCP probe runs first, so a closed port is reported as unreachable and no login is
        // attempted.
        var tcp = await RunAsync(context, context.Platform.TcpProbeScript(host, port),
            "Check:" + prerequisite, cancellationToken);
        if (!tcp.Stdout.Contains("TCP_OK"))
        {
            return new ServiceCheckResult(false, null, null, endpoint + " 不可达");
        }

        var auth = await RunAsync(context, BuildAuthScript(context, prerequisite, effective, host, port),
            "Check:" + prerequisite, cancellationToken);
        // NUL characters are removed and whitespace trimmed, so the ordinal prefix checks below
        // see the marker as the first characters of the output.
        var outcome = auth.Stdout.Replace("\0", string.Empty).Trim();
        if (outcome.StartsWith("NOCLIENT", StringComparison.Ordinal))
        {
            return new ServiceCheckResult(true, null, null,
                endpoint + " 端口可达；服务器上没有客户端，未验证账号");
        }

        // The version is the first dotted number anywhere in the output; if there is none, the
        // result still counts as authenticated but has no version.
        if (outcome.StartsWith("AUTH_OK", StringComparison.Ordinal))
        {
            var version = ExtractVersion(outcome);
            return new ServiceCheckResult(true, true, version,
                endpoint + " 可连，账号验证通过" + (version is null ? string.Empty : "，版本 " + version));
        }

        // The failure reason prefers the text after AUTH_FAIL|, then any other stdout, then
        // stderr, so unexpected script output still reaches the detail; Truncate caps it at 200
        // characters.
        var reason = outcome.StartsWith("AUTH_FAIL|", StringComparison.Ordinal)
            ? outcome["AUTH_FAIL|".Length..]
            : outcome.Length > 0 ? outcome : auth.Stderr.Trim();
        return new ServiceCheckResult(true, false, null,
            endpoint + " 端口可达，但账号/口令验证失败：" + Truncate(reason));
    }

    private static async Task<ShellResult> RunAsync(
        CommandContext context, string script, string name, CancellationToken cancellationToken)
    {
        // Every probe script gets a 45-second limit and runs elevated only when ShouldUseElevation
        // allows it.
        return await context.Channel.RunAsync(
            new ShellRequest(script, TimeSpan.FromSeconds(45),
                ShouldUseElevation(context), name),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Elevation is requested only for a Linux platform with UseSudo set; on Windows the flag has
    /// no effect here.
    /// </summary>
    public static bool ShouldUseElevation(CommandContext context) =>
        context.Platform.Family == OsFamily.Linux && context.Server.UseSudo;

    protected virtual string BuildAuthScript(
        CommandContext context,
        Prerequisite prerequisite,
        ServerPrerequisite config,
        string host,
        int port)
    {
        // Every family other than Windows gets the POSIX shell script.
        return context.Platform.Family == OsFamily.Windows
            ? BuildWindowsAuthScript(context, prerequisite, config, host, port)
            : BuildLinuxAuthScript(context, prerequisite, config, host, port);
    }

    private static bool IsLoopback(string host) =>
        host is "127.0.0.1" or "localhost" or "::1";

    /// <summary>容器内访问走容器名，配置主机为本机回环时落到容器自身的内部端口（容器视角）。</summary>
    private static string BuildLinuxAuthScript(
        CommandContext context, Prerequisite prerequisite, ServerPrerequisite config,
        string host, int port)
    {
        // Prefers the native client, then docker exec into a running container whose name matches
        // exactly, else prints NOCLIENT. Every branch exits 0, so the outcome is read from the
        // stdout markers and only the first output line is kept. The braces let 2>&1 take in the
        // error output of every command of a list (Redis runs two), where a refused login is told.
        string Wrap(string client, string nativeCmd, string container, string dockerCmd) =>
            $"if command -v {client} >/dev/null 2>&1; then out=$({{ {nativeCmd}; }} 2>&1) && rc=0 || rc=$?; " +
            $"elif command -v docker >/dev/null 2>&1 && docker ps --format '{{{{.Names}}}}' | grep -qx {container}; " +
            $"then out=$({{ {dockerCmd}; }} 2>&1) && rc=0 || rc=$?; " +
            "else echo NOCLIENT; exit 0; fi; " +
            "if [ $rc -eq 0 ]; then echo \"AUTH_OK|VERSION=$(echo \"$out\" | head -n1)\"; " +
            "else echo \"AUTH_FAIL|$(echo \"$out\" | head -n1)\"; fi; exit 0";

        // Every string put into the shell command goes through the platform's Quote; port numbers
        // are integers and are inserted as they are.
        var q = (Func<string, string>)context.Platform.Quote;
        var container = context.Server.ContainerName(prerequisite);
        var password = config.Password ?? string.Empty;
        var user = config.User ?? string.Empty;
        var containerPort = IsLoopback(host)
            ? ServerPrerequisite.DefaultPort(prerequisite)!.Value
            : port;

        var (native, dockerExec) = prerequisite switch
        {
            Prerequisite.PostgreSql => (
                $"PGPASSWORD={q(password)} psql -h {q(host)} -p {port} -U {q(user)} -d postgres -tAc 'select version()'",
                $"docker exec -e PGPASSWORD={q(password)} {q(container)} psql -h {q(host)} -p {containerPort} -U {q(user)} -d postgres -tAc 'select version()'"),
            Prerequisite.MySql => (
                $"MYSQL_PWD={q(password)} mysql --protocol=tcp -h {q(host)} -P {port} -u{q(user)} -N -e 'select version()'",
                $"docker exec -e MYSQL_PWD={q(password)} {q(container)} mysql --protocol=tcp -h {q(host)} -P {containerPort} -u{q(user)} -N -e 'select version()'"),
            _ /* Redis */ => BuildRedis(),
        };
        // The client name drives the command -v test; the container name is quoted because grep
        // -qx matches it as a whole-line pattern.
        return Wrap(prerequisite == Prerequisite.PostgreSql ? "psql"
            : prerequisite == Prerequisite.MySql ? "mysql" : "redis-cli",
            native, q(container), dockerExec);

        (string, string) BuildRedis()
        {
            // -a is added only for a non-empty password, and --no-auth-warning keeps redis-cli's
            // password warning out of the captured first line.
            var auth = password.Length == 0 ? string.Empty : " -a " + q(password) + " --no-auth-warning";
            // Both commands must succeed: the redis_version line from INFO server becomes the
            // first output line, and PING must return PONG, so a refused login breaks the &&
            // chain.
            return (
                $"redis-cli -h {q(host)} -p {port}{auth} info server | grep -m1 '^redis_version:' && redis-cli -h {q(host)} -p {port}{auth} ping | grep -q PONG",
                $"docker exec {q(container)} redis-cli -h {q(host)} -p {containerPort}{auth} info server | grep -m1 '^redis_version:' && docker exec {q(container)} redis-cli -h {q(host)} -p {containerPort}{auth} ping | grep -q PONG");
        }
    }

    private static string BuildWindowsAuthScript(
        CommandContext context, Prerequisite prerequisite, ServerPrerequisite config,
        string host, int port)
    {
        // The client is searched for only at the globbed install paths below, taking the first
        // hit; nothing is run in a container here.
        var q = (Func<string, string>)context.Platform.Quote;
        var password = config.Password ?? string.Empty;
        var user = config.User ?? string.Empty;

        var (locate, environment, arguments) = prerequisite switch
        {
            Prerequisite.PostgreSql => (
                "Get-ChildItem 'C:\\PostgreSQL\\*\\bin\\psql.exe', \"$env:ProgramFiles\\PostgreSQL\\*\\bin\\psql.exe\" -ErrorAction SilentlyContinue | Select-Object -First 1",
                "$env:PGPASSWORD = " + q(password) + "; ",
                $"-h {q(host)} -p {port} -U {q(user)} -d postgres -tAc 'select version()'"),
            Prerequisite.MySql => (
                "Get-ChildItem 'C:\\mysql*\\bin\\mysql.exe', \"$env:ProgramFiles\\MySQL\\*\\bin\\mysql.exe\" -ErrorAction SilentlyContinue | Select-Object -First 1",
                "$env:MYSQL_PWD = " + q(password) + "; ",
                $"--protocol=tcp -h {q(host)} -P {port} -u{q(user)} -N -e 'select version()'"),
            _ /* Redis */ => (
                "Get-ChildItem 'C:\\Redis*\\redis-cli.exe', \"$env:ProgramFiles\\Redis\\redis-cli.exe\" -ErrorAction SilentlyContinue | Select-Object -First 1",
                string.Empty,
                $"-h {q(host)} -p {port}"
                + (password.Length == 0 ? string.Empty : " -a " + q(password))
                + " info server"),
        };
        // For Redis, success also needs redis_version in the output, so a zero exit code alone
        // does not count as a login.
        var succeeded = prerequisite == Prerequisite.Redis
            ? "($LASTEXITCODE -eq 0 -and $out -match 'redis_version')"
            : "($LASTEXITCODE -eq 0)";
        // Errors are merged with 2>&1 and ErrorRecord items reduced to their messages, so a
        // refused login ends up in $out. The first line holding digits.digits becomes the version,
        // and the first output line becomes the failure reason, matching the Linux markers.
        return "$ErrorActionPreference = 'Continue'; "
            + "$exe = " + locate + "; if (-not $exe) { Write-Output 'NOCLIENT'; exit 0 }; "
            + environment
            + "$out = (& $exe.FullName " + arguments + " 2>&1 | ForEach-Object { if ($_ -is [System.Management.Automation.ErrorRecord]) { $_.Exception.Message } else { $_ } } | Out-String).Replace([string][char]0, '').Trim(); "
            + "if " + succeeded + " { Write-Output ('AUTH_OK|VERSION=' + ($out -split \"`n\" | Where-Object { $_ -match '\\d+\\.\\d+' } | Select-Object -First 1)) } "
            + "else { Write-Output ('AUTH_FAIL|' + ($out -split \"`n\" | Select-Object -First 1)) }; exit 0";
    }

    private static string? ExtractVersion(string stdout)
    {
        // Takes the first run of two or more dot-separated numbers; for example,
        // 'AUTH_OK|VERSION=redis_version:7.2.4' gives '7.2.4', while a bare integer does not
        // match.
        var match = Regex.Match(stdout, @"\d+(?:\.\d+)+");
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// A 250-character reason keeps its first 200 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string text) =>
        text.Length > 200 ? text[..200] + "…" : text;
}
