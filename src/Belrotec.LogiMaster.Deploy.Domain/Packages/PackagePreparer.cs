/*
 * Repackages one component of a source zip into a new zip or tar.gz archive in an output
 * directory. It returns the new file's path, SHA-256 digest, length and format. Entry paths are
 * stored relative to the component's own directory.
 */
using System.Formats.Tar;
using System.IO.Compression;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>负责包预处理：按部署格式写到本地存储。</summary>
public class PackagePreparer : ITransientDependency
{
    /// <summary>
    /// The work runs on a pool thread. The token is also checked before each entry, so cancellation
    /// can stop the copy partway through.
    /// </summary>
    public virtual Task<PreparedArchive> PrepareAsync(string zipPath, PackageComponent component, PackageTransportFormat format, string outputDirectory, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            Directory.CreateDirectory(outputDirectory);
            var suffix = format == PackageTransportFormat.Zip ? ".zip" : ".tar.gz";
            // A fresh GUID name means repeated calls into the same directory never overwrite
            // earlier output.
            var output = Path.Combine(outputDirectory, $"{Guid.NewGuid():N}{suffix}");
            // For example, RelativeDir "api" gives the prefix "api/", and "api/bin/App.dll" is
            // then written as "bin/App.dll". An empty RelativeDir takes every file entry
            // unchanged.
            var prefix = component.RelativeDir.Length == 0 ? string.Empty : component.RelativeDir + "/";
            using var source = LegacyZip.OpenRead(zipPath);
            // Names ending in "/" are directory entries and are skipped, so both writers emit
            // files only. The prefix match ignores case, and slicing by the prefix's length still
            // works because the lengths agree.
            var entries = source.Entries
                .Where(e => !e.FullName.EndsWith("/"))
                .Where(e => prefix.Length == 0 || e.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            LegacyZip.EnsureReadableNames(Path.GetFileName(zipPath), entries);

            if (format == PackageTransportFormat.Zip)
                WriteZip(output, entries, prefix, cancellationToken);
            else
                WriteTarGz(output, entries, prefix, cancellationToken);

            var info = new FileInfo(output);
            return new PreparedArchive(output, PackageAnalyzer.Sha256Of(output), info.Length, format);
        }, cancellationToken);

    private static void WriteZip(string output, List<ZipArchiveEntry> entries, string prefix, CancellationToken cancellationToken)
    {
        using var archive = ZipFile.Open(output, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = entry.FullName[prefix.Length..];
            var target = archive.CreateEntry(relative, CompressionLevel.Fastest);
            target.LastWriteTime = entry.LastWriteTime;
            using var source = entry.Open();
            using var destination = target.Open();
            source.CopyTo(destination);
        }
    }

    private static void WriteTarGz(string output, List<ZipArchiveEntry> entries, string prefix, CancellationToken cancellationToken)
    {
        using var file = File.Create(output);
        using var gz = new GZipStream(file, CompressionLevel.Fastest);
        // With leaveOpen false, disposing the tar writer also closes the gzip stream, which writes
        // the gzip trailer before the file is closed.
        using var tar = new TarWriter(gz, TarEntryFormat.Pax, leaveOpen: false);
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = entry.FullName[prefix.Length..];
            var headerEntry = new PaxTarEntry(TarEntryType.RegularFile, relative)
            {
                Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead,
                ModificationTime = entry.LastWriteTime
            };

            // Each entry is copied fully into memory first, because the tar header needs a data
            // stream of known length and a zip entry stream cannot provide that directly.
            using var buffer = new MemoryStream();
            using (var source = entry.Open())
                source.CopyTo(buffer);
            buffer.Position = 0;
            headerEntry.DataStream = buffer;
            tar.WriteEntry(headerEntry);
        }
    }
}
