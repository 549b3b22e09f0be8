/*
 * Tests PackageDownloader and the update checker against an HttpListener on a free local port. The
 * listener serves an in-memory map of paths to bytes and records every request path. The
 * downloader test checks a fetch with progress, reuse of a verified local copy, refusal of a wrong
 * checksum without leaving a file, and failure on a 404. The update test builds the checker
 * through the module graph with the manifest URL from configuration, compares versions, downloads
 * and verifies the package, and expects an unreachable server to come back as an error value
 * rather than an exception. The last test checks the PowerShell script the applier builds.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Belrotec.LogiMaster.Deploy.Updates;
using Belrotec.LogiMaster.Deploy.Tests.Support;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests.Domain;

/// <summary>The package downloader and the update checker against a release server on 127.0.0.1.</summary>
public class DownloadTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh temporary folder; Dispose deletes it with everything written
    /// into it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lm-dl-").FullName;
    /// <summary>
    /// Keyed by URL path without the leading slash, e.g. nssm-2.24.zip; each test fills it before
    /// making requests.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl = $"http://127.0.0.1:{TestEnvironment.FreePort()}/";
    /// <summary>
    /// The server loop adds to this list while the test reads it, so additions take a lock.
    /// </summary>
    private readonly List<string> _requests = [];
    private readonly List<CommandOutput> _progress = [];

    public DownloadTests()
    {
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // The serve loop runs in the background for the instance's lifetime; closing the listener
        // in Dispose ends it.
        _ = Task.Run(ServeAsync);
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_root, true);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext http;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { http = await _listener.GetContextAsync(); } catch { return; }
            // The URL path /nssm-2.24.zip becomes the key nssm-2.24.zip.
            var path = http.Request.Url!.AbsolutePath.TrimStart('/');
            lock (_requests) _requests.Add(path);
            if (_files.TryGetValue(path, out var body))
            {
                // The content length is set before writing, so the client knows the full size up
                // front.
                http.Response.ContentLength64 = body.Length;
                await http.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                // Unknown paths get a 404 with an empty body.
                http.Response.StatusCode = 404;
            }
            http.Response.Close();
        }
    }

    /// <summary>
    /// Upper-case hex SHA-256 of the bytes, the form in which the catalog entries and the manifest
    /// here are given.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Each call makes a new wrapper, but all of them write into the same shared list.
    /// </summary>
    private IProgress<CommandOutput> Progress => new SyncProgress(_progress);

    /// <summary>
    /// Reports synchronously under a lock, unlike Progress&lt;T&gt;, which posts to a captured
    /// context, so every line is already in the list when the awaited call returns.
    /// </summary>
    private sealed class SyncProgress(List<CommandOutput> sink) : IProgress<CommandOutput>
    {
        public void Report(CommandOutput value) { lock (sink) sink.Add(value); }
    }

    [Fact]
    public async Task Downloader_fetches_verifies_reuses_and_refuses_a_wrong_checksum()
    {
        var paths = new LocalPaths(_root);
        var downloader = new PackageDownloader(paths);
        // A 300,000-byte body, served with its length, so progress can report percentages.
        var body = Encoding.UTF8.GetBytes(new string('x', 300_000));
        _files["nssm-2.24.zip"] = body;
        var entry = new PackageCatalogEntry { FileName = "nssm-2.24.zip", Url = _baseUrl + "nssm-2.24.zip", Sha256 = Sha(body) };

        // The file lands in the packages folder under its catalog file name.
        var file = await downloader.EnsureLocalAsync(entry, Progress, default);
        Assert.Equal(Path.Combine(paths.PackagesDirectory, "nssm-2.24.zip"), file);
        Assert.Equal(body, await File.ReadAllBytesAsync(file));
        Assert.Contains(_progress, o => o.Line.Contains('%'));

        // A file whose checksum matches is used without asking the server again.
        await downloader.EnsureLocalAsync(entry, null, default);
        Assert.Single(_requests);

        // A server file that does not match the catalog is refused and leaves nothing behind.
        var bad = new PackageCatalogEntry { FileName = "redis.zip", Url = _baseUrl + "nssm-2.24.zip", Sha256 = Sha([1, 2, 3]) };
        await Assert.ThrowsAsync<PackageCatalogChecksumMismatchException>(() => downloader.EnsureLocalAsync(bad, null, default));
        Assert.Equal(["nssm-2.24.zip"], Directory.GetFiles(paths.PackagesDirectory).Select(Path.GetFileName));

        // There is no Sha256 and the server answers 404, so the failure comes from the download,
        // not from a checksum.
        var missing = new PackageCatalogEntry { FileName = "gone.zip", Url = _baseUrl + "gone.zip" };
        await Assert.ThrowsAsync<PackageDownloadFailedException>(() => downloader.EnsureLocalAsync(missing, null, default));
    }

    [Fact]
    public async Task Update_check_compares_versions_downloads_the_package_and_reports_failures()
    {
        var zip = Encoding.UTF8.GetBytes("zip bytes");
        _files["client.zip"] = zip;
        // The manifest points at the served package and gives its hash and size.
        _files["latest.json"] = Encoding.UTF8.GetBytes(
            $$"""{"version":"1.5.0","url":"{{_baseUrl}}client.zip","sha256":"{{Sha(zip)}}","sizeBytes":{{zip.Length}},"notes":"n"}""");
        // As the program gets it: from the module graph, with the manifest URL from configuration "Deploy".
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Deploy:UpdateManifestUrl"] = _baseUrl + "latest.json" }).Build();
        // ReplaceConfiguration puts the in-memory configuration in place of the module's own, so
        // the checker reads this manifest URL.
        using var application = await AbpApplicationFactory.CreateAsync<DeployTestModule>(o => o.Services.ReplaceConfiguration(configuration));
        await application.InitializeAsync();
        var checker = application.ServiceProvider.GetRequiredService<IUpdateChecker>();
        var updates = application.ServiceProvider.GetRequiredService<LocalPaths>().UpdatesDirectory;

        // 1.4.2 is below the manifest's 1.5.0, so an update is available.
        var newer = await checker.CheckAsync(new Version(1, 4, 2));
        Assert.True(newer!.IsAvailable);
        Assert.Null(newer.Error);
        Assert.Equal("1.5.0", newer.Manifest!.Version);
        var path = await checker.DownloadAsync(newer.Manifest, Progress);
        // The download goes into the updates folder of the module's data directory.
        Assert.StartsWith(updates, path);
        Assert.Equal(zip, await File.ReadAllBytesAsync(path));

        var same = await checker.CheckAsync(new Version(1, 5, 0, 0));
        Assert.False(same!.IsAvailable);
        Assert.Null(same.Error);

        // Changing the manifest's hash makes the same download fail verification.
        newer.Manifest.Sha256 = Sha([9]);
        await Assert.ThrowsAsync<PackageCatalogChecksumMismatchException>(() => checker.DownloadAsync(newer.Manifest, null));

        // Built directly with a port nothing listens on; the failure comes back in Error with
        // IsAvailable false, not as an exception.
        var unreachable = await new UpdateChecker(Options.Create(new DeployOptions { UpdateManifestUrl = $"http://127.0.0.1:{TestEnvironment.FreePort()}/latest.json" }), new LocalPaths(_root))
            .CheckAsync(new Version(1, 0));
        Assert.False(unreachable!.IsAvailable);
        Assert.False(string.IsNullOrEmpty(unreachable.Error));
        // The module-built LocalPaths has its own base folder, separate from this instance's
        // temporary one, so it is removed here.
        Directory.Delete(application.ServiceProvider.GetRequiredService<LocalPaths>().BaseDirectory, true);
    }

    [Fact]
    public void Apply_script_waits_for_the_process_expands_over_the_base_folder_and_restarts()
    {
        // The archive path contains an apostrophe, and the target folder contains a space.
        var script = UpdateApplier.BuildScript(4242, @"C:\data\updates\it's.zip", @"C:\Program Files\LM", @"C:\Program Files\LM\LogiMaster.Deploy.exe");
        Assert.Contains("Get-Process -Id 4242", script);
        // Paths are single-quoted for PowerShell, so the apostrophe is doubled: it's becomes
        // it''s.
        Assert.Contains(@"Expand-Archive -LiteralPath 'C:\data\updates\it''s.zip' -DestinationPath 'C:\Program Files\LM' -Force", script);
        Assert.Contains(@"Start-Process -FilePath 'C:\Program Files\LM\LogiMaster.Deploy.exe'", script);
    }
}
