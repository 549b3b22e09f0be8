using System.IO.Compression;

namespace Belrotec.LogiMaster.Deploy.Tests.Support;

/// <summary>
/// The small web app of test/TestApp (Demo.HttpApi.Host: GET /health-status answers "ok" on the
/// <c>--urls</c> it is started with; each start appends a line to Logs/logs-yyyyMMdd.txt under its
/// content root), as the test build published it, zipped into release packages.
/// </summary>
public static class TestAppPackage
{
    public const string EntryDll = "Demo.HttpApi.Host.dll";

    /// <summary>The published app (entry dll, runtimeconfig.json, deps.json), beside the tests.</summary>
    public static string PublishDirectory => Path.Combine(AppContext.BaseDirectory, "TestApp");

    /// <summary>
    /// Zips the published app into <paramref name="zipPath"/> under each of <paramref name="folders"/>
    /// ("api" when none is given, "" = archive root). <paramref name="lastWrite"/> (local time) dates every entry, which fixes
    /// the package's version stamp; otherwise the files' own times are kept.
    /// </summary>
    public static string CreateZip(string zipPath, DateTime? lastWrite = null, params string[] folders)
    {
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var folder in folders.Length == 0 ? ["api"] : folders)
        {
            var prefix = folder.Length == 0 ? string.Empty : folder.TrimEnd('/') + "/";
            foreach (var file in Directory.EnumerateFiles(PublishDirectory, "*", SearchOption.AllDirectories))
            {
                var entry = zip.CreateEntry(prefix + Path.GetRelativePath(PublishDirectory, file).Replace('\\', '/'));
                entry.LastWriteTime = lastWrite ?? File.GetLastWriteTime(file);
                using var source = File.OpenRead(file);
                using var target = entry.Open();
                source.CopyTo(target);
            }
        }

        return zipPath;
    }
}
