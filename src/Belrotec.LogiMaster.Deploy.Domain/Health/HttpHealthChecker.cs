using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Health;

public sealed record HealthResult(bool IsHealthy, string Url, int? StatusCode, int Attempts, string Detail);

/// <summary>
/// 对服务器上的组件做真实 HTTP 健康检查。
/// 规则：
/// - 配置了业务接口 HealthPath（且非 "/"）→ 严格模式，必须返回 200（启动预热期间会返回 503）；
/// - 仅有根路径 → 宽松模式，任何响应码 &lt; 500 视为就绪（应用已响应），>= 500 视为异常。
/// 这一点很关键：WebUI 根路径经网关会返回 503（后台服务尚未就绪），
/// 若仍按 200 判定就会把「网关已就绪」误判为「应用不可用」。
/// </summary>
public class HttpHealthChecker : IHealthChecker, ITransientDependency
{
    /// <summary>
    /// One client is shared by all checks; redirects are not followed, so a 302 is judged as the
    /// code itself: ready in loose mode, not ready in strict mode.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
    })
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    public virtual async Task<HealthResult> CheckAsync(
        CommandContext context,
        ComponentDefinition component,
        TimeSpan timeout,
        IProgress<CommandOutput>? progress,
        CancellationToken cancellationToken)
    {
        var url = BuildUrl(context, component);
        var strict = !string.IsNullOrWhiteSpace(component.HealthPath) && component.HealthPath != "/";
        // The deadline is checked only before each attempt, so the last request, probe and pause
        // can run past it. A zero or negative timeout makes no attempt and returns unhealthy with
        // Attempts 0 and an empty detail.
        var deadline = DateTime.UtcNow + timeout;
        var attempts = 0;
        var detail = string.Empty;

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempts++;
            try
            {
                using var response = await Client.GetAsync(url, cancellationToken);
                var code = (int)response.StatusCode;
                // Example: with HealthPath "/health/ready", a 503 during warm-up is not ready;
                // with an empty HealthPath, a 404 is ready because it is below 500.
                var ready = strict ? code == 200 : code < 500;
                if (ready)
                {
                    progress?.Report(CommandOutput.Info($"健康检查通过：{url} → {code}（第 {attempts} 次）", "HealthCheck"));
                    return new HealthResult(true, url, code, attempts, response.ReasonPhrase ?? string.Empty);
                }

                detail = $"HTTP {code}";
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // The filter lets cancellation from the caller's token propagate. Other
                // cancellations, such as HttpClient's own five-second timeout, count as an
                // ordinary failed attempt.
                detail = ex.GetBaseException().Message;
            }

            // 远程从本机访问失败（超时/连接被拒）时，补一次服务器本机自检：
            // 应用本身在跑但外部被安全组/防火墙挡住 → 给出精准提示而不是误判「应用异常」
            if (attempts >= 2 && context.Server.Channel != ChannelKind.Local)
            {
                // This probe also runs when the outside request got a non-ready code such as 503,
                // not only after timeouts or refused connections.
                var localUrl = BuildUrl(context, component, "127.0.0.1");
                var localCode = await ServerSideStatusAsync(context, localUrl, cancellationToken);
                // A probe code of 0 means the probe failed or printed no number, so loose mode
                // needs 1 to 499 rather than anything below 500.
                var localReady = strict ? localCode == 200 : localCode is > 0 and < 500;
                if (localReady)
                {
                    progress?.Report(CommandOutput.Warning(
                        $"服务器本机 {localUrl} → {localCode}，但从本机访问 {url} 失败（{detail}）：应用在跑，请检查云安全组或防火墙是否放行端口",
                        "HealthCheck"));
                    // The result carries the loopback URL and code, not the outside URL that
                    // failed.
                    return new HealthResult(true, localUrl, localCode, attempts, "server-side ok; remote unreachable: " + detail);
                }

                // A real server-side code replaces the outside error in detail, so the final
                // failure message shows what the server itself answered.
                if (localCode > 0)
                {
                    detail = $"server-side HTTP {localCode}";
                }
            }

            // The delay observes the token, so cancelling during the pause throws instead of
            // returning a result.
            await Task.Delay(3000, cancellationToken);
        }

        progress?.Report(CommandOutput.Error($"健康检查失败：{url}（{detail}，共 {attempts} 次）", "HealthCheck"));
        return new HealthResult(false, url, null, attempts, detail);
    }

    /// <summary>服务器本机访问（用于判定是否被外部访问策略拦截）。</summary>
    protected virtual async Task<int> ServerSideStatusAsync(CommandContext context, string url, CancellationToken cancellationToken)
    {
        try
        {
            // Runs the platform's status script with a 20-second limit, no elevation and no
            // progress reporting. Any failure other than cancellation yields 0.
            var result = await context.Channel.RunAsync(
                new ShellRequest(context.Platform.HttpStatusScript(url), TimeSpan.FromSeconds(20), false, "HealthCheck"),
                null, cancellationToken);
            var raw = result.Stdout.Trim();
            // Only the last three characters of trimmed stdout are parsed, so text before the code
            // is ignored; "warming\n200" gives 200, and a non-numeric tail gives 0.
            var tail = raw.Length > 3 ? raw[^3..] : raw;
            return int.TryParse(tail, out var code) ? code : 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return 0;
        }
    }

    /// <summary>按部署服务器的访问地址构造健康检查 URL：host 取访问 IP，端口取 urls 中的绑定端口。</summary>
    public static string BuildUrl(CommandContext context, ComponentDefinition component)
        => BuildUrl(context, component, null);

    public static string BuildUrl(CommandContext context, ComponentDefinition component, string? hostOverride)
    {
        // An explicit override wins; otherwise a local channel or a blank host falls back to
        // loopback.
        var host = hostOverride
                   ?? (context.Server.Channel == ChannelKind.Local || string.IsNullOrWhiteSpace(context.Server.Host)
                       ? "127.0.0.1"
                       : context.Server.Host);
        var (scheme, port) = EndpointFromUrls(context.Server.EffectiveUrls(component));
        var path = string.IsNullOrWhiteSpace(component.HealthPath) ? "/" : component.HealthPath;
        if (!path.StartsWith("/")) path = "/" + path;
        return $"{scheme}://{host}:{port}{path}";
    }

    public static (string Scheme, int Port) EndpointFromUrls(string urls)
    {
        var parsed = (urls ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.Replace("0.0.0.0", "127.0.0.1").Replace("*", "127.0.0.1").Replace("+", "127.0.0.1"))
            .Select(part => Uri.TryCreate(part, UriKind.Absolute, out var uri) ? uri : null)
            .Where(uri => uri is not null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            .ToList();
        var chosen = parsed.FirstOrDefault(uri => uri!.Scheme == Uri.UriSchemeHttp) ?? parsed.FirstOrDefault();
        return chosen is not null ? (chosen.Scheme, chosen.Port) : (Uri.UriSchemeHttp, 80);
    }
}
