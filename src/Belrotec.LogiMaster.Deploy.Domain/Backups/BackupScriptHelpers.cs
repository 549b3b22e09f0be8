/*
 * Builds shell script fragments that find a database tool on a Linux host and then run it there.
 * ResolveLinuxTool sets `$tool` by trying these in order: a running docker container with exactly
 * the given name, the first container whose lower-cased image matches imagePattern, an optional
 * Kubernetes pod container where `tool --version` succeeds, `command -v`, and finally the globs,
 * where the last executable match wins. LinuxToolCheck prints `$tool`, or prints MISSING and exits
 * 2. RunLinuxTool branches on the `docker:` or `kube:` prefix of `$tool`, so it must run in the
 * same shell after the resolver. Its kube branch sets `$ns` and `$pod` again, which is what
 * KubeHost's hostIP lookup reads.
 */
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Backups;

/// <summary>
/// 备份/恢复脚本的积木：转义、工具定位（docker 容器 → 可选 Kubernetes Pod → PATH → 常见安装路径）与按定位结果派发执行。
/// </summary>
internal static class BackupScriptHelpers
{
    /// <summary>PowerShell 单引号转义</summary>
    public static string PsQuote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>POSIX 单引号转义</summary>
    public static string ShQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    public static bool IsLoopback(string host)
        => string.IsNullOrWhiteSpace(host) || host == "127.0.0.1" || host == "localhost" || host == "::1";

    /// <summary>
    /// Linux/Unix 工具定位片段：指定容器 → 镜像匹配的容器 → Pod 内（kube）→ PATH → 常见路径 glob。
    /// 结果写入 shell 变量 `$tool`（docker:&lt;name&gt; / kube:&lt;ns/pod/container&gt; / 绝对路径）。
    /// </summary>
    public static string ResolveLinuxTool(
        string containerName, string imagePattern, string tool, string globs, bool includeKube = false)
        => $"tool=''; " +
           $"if docker ps --format '{{{{.Names}}}}' 2>/dev/null | grep -qx {ShQuote(containerName)}; then tool={ShQuote("docker:" + containerName)}; " +
           $"else c=$(docker ps --format '{{{{.Names}}}}|{{{{.Image}}}}' 2>/dev/null | awk -F'|' 'tolower($2) ~ /{imagePattern}/ {{ print $1; exit }}' || true); " +
           $"if [ -n \"$c\" ]; then tool=\"docker:$c\"; fi; fi; " +
           (includeKube ? KubeResolve(imagePattern, tool) : string.Empty) +
           $"if [ -z \"$tool\" ]; then if command -v {tool} >/dev/null 2>&1; then tool=$(command -v {tool}); " +
           $"else for f in {globs}; do if [ -x \"$f\" ]; then tool=\"$f\"; fi; done; fi; fi; ";

    /// Kubernetes 解析：集群内找名称匹配且正在运行的 Pod，挑一个容器里 `--version` 能执行的。
    private static string KubeResolve(string podPattern, string tool)
        => "if [ -z \"$tool\" ] && command -v kubectl >/dev/null 2>&1; then " +
           "for line in $(kubectl get pods -A -o jsonpath='{range .items[*]}{.metadata.namespace}/{.metadata.name}/{.status.phase}{\"\\n\"}{end}' " +
           $"2>/dev/null | grep -iE {ShQuote("/[^/]*(" + podPattern + ")[^/]*/Running$")} || true); do " +
           "ns=\"${line%%/*}\"; rest=\"${line#*/}\"; pod=\"${rest%%/*}\"; " +
           "for c in $(kubectl get pod -n \"$ns\" \"$pod\" -o jsonpath='{.spec.containers[*].name}' 2>/dev/null || true); do " +
           "if kubectl exec -n \"$ns\" \"$pod\" -c \"$c\" -- " + tool + " --version >/dev/null 2>&1; then tool=\"kube:$ns/$pod/$c\"; break 2; fi; done; done; fi; ";

    /// kube 端的连接地址：配置为 loopback 时改用 $ns/$pod 所在节点的 hostIP，否则用配置的主机。
    public static string KubeHost(string configuredHost) => IsLoopback(configuredHost)
        ? "\"$(kubectl get pod -n \"$ns\" \"$pod\" -o jsonpath='{.status.hostIP}')\""
        : ShQuote(configuredHost);

    /// <summary>Linux 侧"定位工具"步骤输出的首行就是 $tool（找不到时为 MISSING）。</summary>
    public static string LinuxToolCheck(
        string containerName, string imagePattern, string tool, string globs, bool includeKube = false)
        => ResolveLinuxTool(containerName, imagePattern, tool, globs, includeKube)
            + "if [ -n \"$tool\" ]; then echo \"$tool\"; else echo MISSING; exit 2; fi";

    /// <summary>
    /// 按 $tool 派发到 docker 容器内 / Pod 内（提供 inPod 时）/ 直接执行；$tool 为空时报错退出。
    /// </summary>
    public static string RunLinuxTool(string tool, string inContainer, string native, string? inPod = null)
        => $"case \"$tool\" in docker:*) {inContainer} ;; "
           + (inPod == null ? string.Empty : $"kube:*) spec=\"${{tool#kube:}}\"; ns=\"${{spec%%/*}}\"; rest=\"${{spec#*/}}\"; pod=\"${{rest%%/*}}\"; c=\"${{rest#*/}}\"; {inPod} ;; ")
           + $"'') echo '{tool} not found' >&2; exit 2 ;; *) {native} ;; esac";
}
