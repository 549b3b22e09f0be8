/*
 * Handles updates of the deploy tool itself. CheckAsync reads the manifest URL from options and
 * passes it, and then the manifest's download URL, through ReleaseUrlMigrator. It then compares
 * the manifest version with the running one, after padding both to four parts. DownloadAsync saves
 * the package under a name taken from the manifest version and hands the manifest's Sha256 to
 * PackageDownloader.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Microsoft.Extensions.Options;

namespace Belrotec.LogiMaster.Deploy.Updates;

/// <summary>
/// 读取发布服务器上的客户端清单（<see cref="DeployOptions.UpdateManifestUrl"/>），与运行中的版本比较；
/// 下载更新包到 <see cref="LocalPaths.UpdatesDirectory"/> 并校验 SHA-256。
/// </summary>
public class UpdateChecker : IUpdateChecker
{
    /// <summary>
    /// A single static client shared by all instances. Only CheckAsync uses it, so the 15-second
    /// limit applies to manifest requests and not to downloads, which go through PackageDownloader.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Web defaults match camelCase JSON names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly IOptions<DeployOptions> _options;
    private readonly LocalPaths _paths;

    public UpdateChecker(IOptions<DeployOptions> options, LocalPaths paths)
    {
        _options = options;
        _paths = paths;
    }

    /// <summary>
    /// Never throws for an unreachable server or a bad manifest: the failure is returned in
    /// <see cref="UpdateCheckResult.Error"/>. Only the caller's cancellation propagates.
    /// </summary>
    public virtual async Task<UpdateCheckResult?> CheckAsync(Version currentVersion, CancellationToken cancellationToken = default)
    {
        var url = ReleaseUrlMigrator.Migrate(_options.Value.UpdateManifestUrl);
        try
        {
            var manifest = await Client.GetFromJsonAsync<UpdateManifest>(url, Options, cancellationToken)
                           ?? throw new InvalidDataException("empty manifest");
            if (!TryParseVersion(manifest.Version, out var latest))
            {
                throw new InvalidDataException("bad manifest version '" + manifest.Version + "'");
            }
            manifest.Url = ReleaseUrlMigrator.Migrate(manifest.Url);
            return new UpdateCheckResult { IsAvailable = latest > Pad(currentVersion), Manifest = manifest };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return new UpdateCheckResult { Error = ex.Message };
        }
    }

    public virtual async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<CommandOutput>? progress, CancellationToken cancellationToken = default)
    {
        // The name uses the manifest text as written, so "v1.4.2" gives
        // LogiMaster.Deploy-v1.4.2.zip.
        var target = Path.Combine(_paths.UpdatesDirectory, $"LogiMaster.Deploy-{manifest.Version}.zip");
        await PackageDownloader.DownloadAsync(manifest.Url, target, manifest.Sha256, progress, cancellationToken);
        return target;
    }

    /// <summary>Accepts "1.4.2", "v1.4.2" and "1.4.2-beta+sha" (the suffix is dropped).</summary>
    private static bool TryParseVersion(string text, out Version version)
    {
        // Null becomes "" and fails to parse. A single number such as "2" also fails, because
        // Version.TryParse needs at least major and minor.
        var core = (text ?? string.Empty).Trim().TrimStart('v', 'V').Split('-', '+')[0];
        var ok = Version.TryParse(core, out var parsed);
        // On failure a blank version only fills the out parameter; CheckAsync throws before
        // reading it.
        version = ok ? Pad(parsed!) : new Version();
        return ok;
    }

    /// <summary>Missing parts count as 0, so 1.4.2 equals 1.4.2.0.</summary>
    private static Version Pad(Version v)
        => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
