/*
 * Runs services as docker containers by building bash scripts and executing them on the server
 * through the command channel, with elevation when the server uses sudo. EnsureDefinitionAsync
 * must run first to create the container, and StartAsync and StopAsync then act on it by name.
 * Every status check goes through InspectAsync, DockerContainerState.Parse and ToStatus. Start and
 * stop are not judged by command exit codes alone: they poll that state every two seconds. The
 * logimaster.deploy=1 label is the shared rule that separates containers this class may delete
 * from same-named containers it must leave alone.
 */
using System.Text;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>
/// Docker 容器运行器。
/// <para>
/// 容器 = 平台基础镜像 + 容器外注入的服务发布目录；镜像不含服务二进制，镜像版本由服务要求的
/// .NET 版本决定。容器用服务账户的用户/组、注入项目根目录（因此日志路径与宿主机一致）并使用宿主机网络，
/// 健康检查走 localhost:端口。退出后保留（unless-stopped）便于查看崩溃日志。
/// </para>
/// </summary>
[ExposeServices(typeof(IServiceManager), IncludeSelf = true)]
public class DockerServiceManager(DockerRuntimeImageResolver images) : IServiceManager, ITransientDependency
{
    /// <summary>多字段 inspect 的格式串（逗号在 docker 中是普通字符）。</summary>
    private const string InspectFormat = "{{.State.Status}}|{{.State.ExitCode}}|{{.RestartCount}}|{{.State.StartedAt}}|{{.Config.Image}}";

    /// <summary>所有受管容器都带的标记标签，用来识别"它是我创建的"而不是同名的别人的容器。</summary>
    public const string ManagedLabelFormat = "{{index .Config.Labels \"logimaster.deploy\"}}";

    public OsFamily Family => OsFamily.Linux;

    public ServiceHostKind Host => ServiceHostKind.Docker;

    public virtual async Task<ServiceStatus> GetStatusAsync(CommandContext context, string serviceName, CancellationToken cancellationToken)
    {
        var state = await InspectAsync(context, serviceName, cancellationToken);
        return ToStatus(state);
    }

    public virtual async Task EnsureDefinitionAsync(CommandContext context, ServiceDefinition d,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Resolving the image up front throws before any remote command when no runtime image
        // matches the server's .NET version.
        var image = images.Resolve(context.Server);
        string Quote(string value) => context.Platform.Quote(value);
        var script = new StringBuilder();

        // Script order matters: the image check exits 4, removing a foreign same-named container
        // exits 3, and either aborts the script before a container is created.
        script.Append(RequireImageScript(context, image));

        // 幂等重建：旧容器（哪怕是 exited/dead）变更后的配置不合并，只保证新容器按当前定义创建
        script.Append(RemoveManagedContainerScript(context, d.ServiceName, failIfForeign: true));

        // 账户由 RunAsUser（而不是镜像里的固定用户）推导，保证容器与 root 安装前置的文件同属部署账户
        script.Append(IdentityArgsScript(context));
        // 即将启动的任何重启策略都需要容器在，因此只 create；启动单独走 StartAsync
        script.Append($"docker create --name {Quote(d.ServiceName)}");
        // The component label falls back to the service name when the definition has no component
        // name.
        script.Append(LabelArgs(context, d.ComponentName ?? d.ServiceName));
        script.Append(" --restart unless-stopped --init --network host");
        script.Append(" --stop-timeout 60");
        script.Append(" --log-driver json-file --log-opt max-size=50m --log-opt max-file=3");
        // The project root is mounted at the same path, so absolute paths inside the container
        // match the host. "${args[@]}" expands the bash array built by IdentityArgsScript, which
        // must be appended earlier in the same script.
        script.Append($" -v {Quote(context.Layout.ProjectRoot + ":" + context.Layout.ProjectRoot)} -w {Quote(d.WorkingDirectory)} \"${{args[@]}}\"");
        foreach (var e in d.ExtraEnvironment)
        {
            script.Append($" -e {Quote($"{e.Key}={e.Value}")}");
        }
        // The container command is the definition's dotnet path plus WorkingDirectory/EntryDll, so
        // the entry DLL is resolved under the mounted working directory.
        script.Append($" {Quote(image)} {Quote(d.DotnetPath)} {Quote(d.WorkingDirectory + "/" + d.EntryDll)} {Quote("--urls=" + d.Urls)} {Quote("--environment=Production")} >/dev/null\n");
        // Marker line written to stdout once the container exists.
        script.Append($"echo 'CONTAINER_CREATED '{Quote(d.ServiceName)}' '{Quote(image)}\n");

        // 从 systemd 迁过来的服务：停用并删除残留的单元文件，否则开机后仍会争用端口
        var unit = SystemdUnitRenderer.UnitPath(d.ServiceName);
        // "|| true" keeps a unit that fails to disable from aborting the script; daemon-reload
        // runs after the unit file is deleted so systemd drops it.
        script.Append($"if [ -f {Quote(unit)} ]; then systemctl disable --now {Quote(d.ServiceName)} >/dev/null 2>&1 || true; rm -f {Quote(unit)}; systemctl daemon-reload; echo 'SYSTEMD_UNIT_REMOVED '{Quote(unit)}; fi");

        var result = await context.Channel.RunAsync(new ShellRequest(script.ToString(),
            Timeout: TimeSpan.FromMinutes(2), UseElevation: context.Server.UseSudo, "EnsureService"), progress, cancellationToken);
        if (!result.IsSuccess)
        {
            // Any non-zero exit, including the image check's 4 and the foreign-container 3, is
            // reported with that exit code.
            throw new ChannelCommandFailedException(result.ExitCode, "docker create " + d.ServiceName);
        }

        // The marker echoed by the systemd cleanup step tells whether a unit was actually removed.
        if (result.Stdout.Contains("SYSTEMD_UNIT_REMOVED"))
        {
            progress.Report(CommandOutput.Warning("已停用并删除旧的 systemd 服务 " + unit + "（改为 Docker 运行）", "EnsureService"));
        }
        progress.Report(CommandOutput.Info($"已创建容器 {d.ServiceName}（{image}）", "EnsureService"));
    }

    public virtual async Task StartAsync(CommandContext context, string serviceName,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // A container that is already running is left untouched, so repeated starts are no-ops.
        if ((await GetStatusAsync(context, serviceName, cancellationToken)).State == ServiceState.Running)
        {
            progress.Report(CommandOutput.Info($"容器 {serviceName} 已在运行", "StartService"));
            return;
        }

        var result = await context.Channel.RunAsync(new ShellRequest(
            $"docker start {context.Platform.Quote(serviceName)} >/dev/null",
            Timeout: TimeSpan.FromMinutes(2), UseElevation: context.Server.UseSudo, "StartService"), progress, cancellationToken);
        // A zero exit from docker start is not enough. The container must also stay running with
        // an unchanged start time across two probes within 60 seconds, so a crash loop under the
        // restart policy counts as a failed start.
        if (!result.IsSuccess || !await TryWaitForStableRunningAsync(
                context, serviceName, TimeSpan.FromSeconds(60), cancellationToken))
        {
            throw new ServiceStartFailedException(serviceName);
        }
    }

    public virtual async Task StopAsync(CommandContext context, string serviceName, TimeSpan timeout,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // 容器尚未创建（首次部署）同样无需停止
        if ((await GetStatusAsync(context, serviceName, cancellationToken)).State is ServiceState.Stopped or ServiceState.Failed or ServiceState.NotInstalled)
        {
            progress.Report(CommandOutput.Info($"容器 {serviceName} 已停止", "StopService"));
            return;
        }

        // --time 秒后 SIGKILL，给 ASP.NET Core 的优雅关闭留余量
        var result = await context.Channel.RunAsync(new ShellRequest(
            $"docker stop --time {(int)Math.Ceiling(timeout.TotalSeconds)} {context.Platform.Quote(serviceName)} >/dev/null",
            Timeout: timeout + TimeSpan.FromMinutes(1), UseElevation: context.Server.UseSudo, "StopService"), progress, cancellationToken);
        // Success is judged by polling the container state for up to 90 seconds rather than by the
        // stop command's exit code.
        if (!await TryWaitForStateAsync(context, serviceName, TimeSpan.FromSeconds(90), cancellationToken,
                ServiceState.Stopped, ServiceState.Failed))
        {
            throw new ServiceStopTimeoutException(serviceName);
        }
    }

    public virtual async Task RestartAsync(CommandContext context, string serviceName,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Stop uses a 60-second grace period; because StopAsync skips containers that are not
        // running, a restart of a stopped container only starts it.
        await StopAsync(context, serviceName, TimeSpan.FromSeconds(60), progress, cancellationToken);
        await StartAsync(context, serviceName, progress, cancellationToken);
    }

    public virtual async Task RemoveAsync(CommandContext context, string serviceName,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // A host without docker has nothing to remove, so the script exits 0 there. Foreign
        // containers are only reported, never removed.
        var script = "if ! command -v docker >/dev/null 2>&1; then exit 0; fi\n" +
                     RemoveManagedContainerScript(context, serviceName, failIfForeign: false);
        await context.Channel.RunAsync(new ShellRequest(script,
            Timeout: TimeSpan.FromMinutes(2), UseElevation: context.Server.UseSudo, "RemoveService"), progress, cancellationToken);
    }

    public virtual async Task<string> TailLogAsync(CommandContext context, string serviceName, string component, int lines, CancellationToken cancellationToken)
    {
        string Quote(string value) => context.Platform.Quote(value);
        // The service's own log file is read from the Logs folder under the component's current
        // directory on the host, reachable because the project root is mounted at the same path.
        var logDir = context.Platform.Join(context.Layout.CurrentDir(component), "Logs");
        // "|| true" keeps going when the container is absent, so the newest *.txt file is still
        // tailed. Passing no progress sink returns the whole output at the end instead of
        // streaming it.
        var script = $"echo '===== docker logs '{Quote(serviceName)}' ====='; docker logs --tail {lines} --timestamps {Quote(serviceName)} 2>&1 || true\n" +
                     $"f=$(ls -t {Quote(logDir)}/*.txt 2>/dev/null | head -n1 || true); if [ -n \"$f\" ]; then echo \"===== $f =====\"; tail -n {lines} \"$f\"; fi";
        var result = await context.Channel.RunAsync(new ShellRequest(script,
            Timeout: TimeSpan.FromSeconds(60), UseElevation: context.Server.UseSudo, "TailLog"), null, cancellationToken);
        return result.Stdout;
    }

    /// <summary>
    /// Returns a script for a one-off container run without executing it; the caller runs it. The
    /// container has no restart policy and is removed on exit.
    /// </summary>
    public virtual string RunOnceScript(CommandContext context, string workingDirectory, string entryDll)
    {
        var image = images.Resolve(context.Server);
        string Quote(string value) => context.Platform.Quote(value);

        var normalized = workingDirectory.TrimEnd('/');
        var segments = normalized.Split('/');
        // The component comes from the second-to-last path segment: "/opt/p/api/current/" trims to
        // "/opt/p/api/current", splits to ["", "opt", "p", "api", "current"], and yields "api". A
        // path with no slash yields "run".
        var component = segments.Length >= 2 ? segments[^2] : "run";
        var name = context.Project.Code + "-" + component + "-once";

        var script = new StringBuilder();
        script.Append(RequireImageScript(context, image));

        // 补偿重试复用同一个一次性容器名；固定 --rm 名没有冲突检查，两个命令并发会让后一个静默失败。
        script.Append($"if docker inspect {Quote(name)} >/dev/null 2>&1; then echo 'container '{Quote(name)}' is still running a previous migration; wait for it to finish or remove it with docker rm -f '{Quote(name)} >&2; exit 5; fi\n");

        script.Append(IdentityArgsScript(context));
        script.Append($"docker run --rm --name {Quote(name)}");
        script.Append(LabelArgs(context, component));
        script.Append(" --init --network host");
        script.Append($" -v {Quote(context.Layout.ProjectRoot + ":" + context.Layout.ProjectRoot)} -w {Quote(workingDirectory)} \"${{args[@]}}\"");
        // The command here is plain "dotnet" and the entry DLL is relative to the -w working
        // directory.
        script.Append($" {Quote(image)} dotnet {Quote(entryDll)}");
        return script.ToString();
    }

    /// <summary>创建容器前确认镜像已加载，否则说明下一步操作并以 4 退出。</summary>
    protected virtual string RequireImageScript(CommandContext context, string image) =>
        $"if ! docker image inspect {context.Platform.Quote(image)} >/dev/null 2>&1; then " +
        $"echo 'image '{context.Platform.Quote(image)}' is not loaded: install the DotnetRuntime prerequisite first' >&2; exit 4; fi\n";

    /// <summary>删除受管容器：failIfForeign 为 true 时对同名别人容器直接 fail，防误删。</summary>
    protected virtual string RemoveManagedContainerScript(CommandContext context, string name, bool failIfForeign)
    {
        string Quote(string value) => context.Platform.Quote(value);
        // With failIfForeign, a same-named container without the label aborts the script with exit
        // 3; otherwise it is left in place with only a message.
        var foreignAction = failIfForeign
            ? "echo 'container '" + Quote(name) + "' exists but was not created by LogiMaster Deploy' >&2; exit 3"
            : "echo 'container '" + Quote(name) + "' was not created by LogiMaster Deploy, left as is'";
        // Only a label value of exactly "1" counts as managed, matching LabelArgs. A missing label
        // prints an empty string and takes the foreign branch.
        return $"if docker inspect {Quote(name)} >/dev/null 2>&1; then " +
               $"if [ \"$(docker inspect -f {Quote(ManagedLabelFormat)} {Quote(name)})\" = \"1\" ]; then docker rm -f {Quote(name)} >/dev/null; echo 'CONTAINER_REMOVED '{Quote(name)}; else {foreignAction}; fi; fi\n";
    }

    /// <summary>
    /// 按 RunAsUser 组装 --user/--group-add 参数，并注入该账户的 HOME 与宿主机时区 TZ。
    /// </summary>
    protected virtual string IdentityArgsScript(CommandContext context)
    {
        string Quote(string value) => context.Platform.Quote(value);
        // Identity comes from the server's RunAsUser on the host, resolved through id and getent
        // at script run time.
        var user = context.Server.RunAsUser;
        // The primary gid goes into --user and is skipped in --group-add so it is not added twice.
        // HOME is mounted only when it is non-empty, is not "/" and exists. TZ comes from
        // timedatectl, falling back to /etc/timezone, and is omitted when both are empty.
        return
            "u=" + Quote(user) + "\nuid=$(id -u \"$u\"); gid=$(id -g \"$u\"); home=$(getent passwd \"$u\" | cut -d: -f6 || true)\n" +
            "args=(--user \"$uid:$gid\")\nfor g in $(id -G \"$u\"); do if [ \"$g\" != \"$gid\" ]; then args+=(--group-add \"$g\"); fi; done\n" +
            "if [ -n \"$home\" ] && [ \"$home\" != \"/\" ] && [ -d \"$home\" ]; then args+=(-e \"HOME=$home\" -v \"$home:$home\"); fi\n" +
            "tz=$(timedatectl show -p Timezone --value 2>/dev/null || true); if [ -z \"$tz\" ] && [ -f /etc/timezone ]; then tz=$(cat /etc/timezone); fi\n" +
            "if [ -n \"$tz\" ]; then args+=(-e \"TZ=$tz\"); fi\n";
    }

    /// <summary>主机运行器 inspect/remove 靠 logimaster.deploy 标记标签识别受管容器；project/component 供运维定位。</summary>
    protected virtual string LabelArgs(CommandContext context, string component)
    {
        string Quote(string value) => context.Platform.Quote(value);
        // The "logimaster.deploy=1" value is what RemoveManagedContainerScript compares against,
        // so changing it would make existing containers look foreign.
        return $" --label {Quote("logimaster.deploy=1")} --label {Quote("logimaster.project=" + context.Project.Code)} " +
               $"--label {Quote("logimaster.component=" + component)}";
    }

    protected virtual async Task<DockerContainerState?> InspectAsync(CommandContext context, string serviceName, CancellationToken cancellationToken)
    {
        string Quote(string value) => context.Platform.Quote(value);
        // The script always prints one line: NODOCKER without the docker CLI, STATE|fields when
        // inspect succeeds, NOTINSTALLED when the daemon answers but the container is missing, and
        // NODAEMON otherwise. Prefixing STATE| gives Parse its six fields.
        var script = "if ! command -v docker >/dev/null 2>&1; then echo NODOCKER; exit 0; fi\n" +
                     $"if s=$(docker inspect -f {Quote(InspectFormat)} {Quote(serviceName)} 2>/dev/null); then echo \"STATE|$s\"; " +
                     "elif docker info >/dev/null 2>&1; then echo NOTINSTALLED; else echo NODAEMON; fi";
        var result = await context.Channel.RunAsync(new ShellRequest(script,
            Timeout: TimeSpan.FromSeconds(60), UseElevation: context.Server.UseSudo, "ServiceStatus"), null, cancellationToken);
        return DockerContainerState.Parse(result.Stdout.Trim());
    }

    /// <summary>docker 容器状态 → 服务状态（纯映射，便于单测）。</summary>
    public static ServiceStatus ToStatus(DockerContainerState? state)
    {
        if (state is null)
        {
            return new ServiceStatus(ServiceState.Unknown);
        }

        // NODAEMON falls to the default branch and maps to Unknown, because container existence
        // cannot be determined.
        if (state.Marker is not null)
        {
            return state.Marker switch
            {
                "NOTINSTALLED" => new ServiceStatus(ServiceState.NotInstalled),
                "NODOCKER" => new ServiceStatus(ServiceState.NotInstalled, "docker 未安装"),
                _ => new ServiceStatus(ServiceState.Unknown, "docker 守护进程未运行"),
            };
        }

        var serviceState = state.Status switch
        {
            "running" => ServiceState.Running,
            "restarting" => ServiceState.Starting,
            "created" or "paused" => ServiceState.Stopped,
            "exited" when state.ExitCode is 0 or 130 or 143 => ServiceState.Stopped,   // 130/143 为正常结束信号 SIGINT/SIGTERM
            "exited" => ServiceState.Failed,
            "removing" => ServiceState.Stopping,
            "dead" => ServiceState.Failed,
            _ => ServiceState.Unknown,
        };
        // Detail example: an exited container with code 1 reads "exited, exit=1, restarts=0, img".
        return new ServiceStatus(serviceState, $"{state.Status}, exit={state.ExitCode}, restarts={state.RestartCount}, {state.Image}");
    }

    protected virtual async Task<bool> TryWaitForStableRunningAsync(CommandContext context, string serviceName, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // With a zero timeout the loop never runs and the result is false. Success needs at least
        // two probes about two seconds apart.
        var deadline = DateTime.UtcNow + timeout;
        string? lastStartedAt = null;
        while (DateTime.UtcNow < deadline)
        {
            var state = await InspectAsync(context, serviceName, cancellationToken);
            if (state is { Marker: null, Status: "running" })
            {
                // A changed StartedAt means the container restarted between probes, so the new
                // value is recorded and the wait continues; any non-running probe resets the
                // comparison.
                if (lastStartedAt is not null && lastStartedAt == state.StartedAt)
                {
                    return true;
                }
                lastStartedAt = state.StartedAt;
            }
            else
            {
                lastStartedAt = null;
            }
            await Task.Delay(2000, cancellationToken);
        }
        return false;
    }

    protected virtual async Task<bool> TryWaitForStateAsync(CommandContext context, string serviceName, TimeSpan timeout, CancellationToken cancellationToken, params ServiceState[] accepted)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var status = await GetStatusAsync(context, serviceName, cancellationToken);
            // The state is checked before the deadline, so at least one probe happens even with a
            // zero timeout. Cancellation surfaces as an exception from Task.Delay.
            if (Array.IndexOf(accepted, status.State) >= 0)
            {
                return true;
            }
            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }
            await Task.Delay(2000, cancellationToken);
        }
    }
}
