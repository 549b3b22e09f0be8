using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;

namespace Belrotec.LogiMaster.Deploy.Packages.Catalog;

/// <summary>
/// 目录条目落地到 <see cref="LocalPaths.PackagesDirectory"/>：已有且 SHA-256 一致则直接复用，
/// 否则经 HTTP(S) 下载到临时文件、校验后再移到位。离线环境可由操作者预先放入同名文件。
/// </summary>
public class PackageDownloader : IPackageDownloader
{
    /// <summary>
    /// One shared client. Downloads read the body as a stream, so the timeout only bounds the wait
    /// for the response headers, not the whole transfer.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(100) };

    private readonly LocalPaths _paths;

    public PackageDownloader(LocalPaths paths)
    {
        _paths = paths;
    }

    public virtual async Task<string> EnsureLocalAsync(PackageCatalogEntry entry, IProgress<CommandOutput>? progress, CancellationToken cancellationToken)
    {
        var target = Path.Combine(_paths.PackagesDirectory, entry.FileName);
        // An entry without a checksum takes whatever file is already there.
        if (File.Exists(target) && (string.IsNullOrWhiteSpace(entry.Sha256) || PackageAnalyzer.Sha256Of(target) == Normalize(entry.Sha256)))
        {
            progress?.Report(CommandOutput.Info("使用本地已有的 " + entry.FileName, "Download"));
            return target;
        }

        await DownloadAsync(entry.Url, target, entry.Sha256, progress, cancellationToken);
        return target;
    }

    /// <summary>
    /// Downloads <paramref name="url"/> to a temporary file next to <paramref name="target"/>,
    /// checks it against <paramref name="sha256"/> (when given) and moves it into place. The update
    /// checker downloads its packages the same way.
    /// </summary>
    public static async Task DownloadAsync(string url, string target, string? sha256, IProgress<CommandOutput>? progress, CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(target);
        var temp = target + "." + Guid.NewGuid().ToString("N")[..8] + ".part";
        progress?.Report(CommandOutput.Info("下载 " + url, "Download"));
        try
        {
            try
            {
                using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                // A line per 10 % when the size is known, else one per 10 MiB.
                var step = total is > 0 ? total.Value / 10 : 10L << 20;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using (var file = File.Create(temp))
                {
                    var buffer = new byte[81920];
                    long copied = 0, reported = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        copied += read;
                        if (copied - reported >= step)
                        {
                            reported = copied;
                            progress?.Report(CommandOutput.Info(total is > 0
                                ? $"{fileName}: {copied * 100 / total.Value}% ({copied / 1048576.0:F1}/{total.Value / 1048576.0:F1} MB)"
                                : $"{fileName}: {copied / 1048576.0:F1} MB", "Download"));
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or UriFormatException
                                       || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // A timeout shows up as a cancellation the caller did not ask for.
                throw new PackageDownloadFailedException(url, ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(sha256) && PackageAnalyzer.Sha256Of(temp) != Normalize(sha256))
            {
                throw new PackageCatalogChecksumMismatchException(fileName);
            }

            File.Move(temp, target, overwrite: true);
            progress?.Report(CommandOutput.Info("已下载 " + target, "Download"));
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private static string Normalize(string sha256) => sha256.Trim().ToLowerInvariant();
}
