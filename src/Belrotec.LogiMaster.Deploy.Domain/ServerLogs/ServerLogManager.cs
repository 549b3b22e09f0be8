/*
 * Collects and packages log files for every component of a project on one server, reading only.
 * ListAsync walks the components in order, reads each one's current version pointer, lists the
 * Logs folder of that version plus the component's service log folder, and turns each entry into a
 * ServerLogFile whose date comes from the file name when possible. PackAsync then downloads a
 * chosen set into a staging folder laid out by PackagePath, stamps the original modification
 * times, zips it and removes the staging folder. PackageName produces the folder and zip name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Pointers;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.ServerLogs;

/// <summary>
/// 一台服务器上全部组件的日志文件。列举是只读的，不触碰发布指针或目录层次。
/// </summary>
public class ServerLogManager : ITransientDependency
{
    /// <summary>
    /// Matches a year starting with 20 followed by month and day, with or without hyphens; the
    /// lookarounds reject digits inside a longer number.
    /// </summary>
    private static readonly Regex DateInName = new(
        @"(?<!\d)(?<y>20\d{2})-?(?<m>\d{2})-?(?<d>\d{2})(?!\d)",
        RegexOptions.Compiled);

    private readonly ICurrentPointerResolver _pointers;

    /// <summary>非版本组件的日志没有家，收进这个子目录，避免散落在层次的顶层。</summary>
    public const string ServiceOutputFolder = "service";

    public ServerLogManager(ICurrentPointerResolver pointers)
    {
        _pointers = pointers;
    }

    /// <summary>按最新在前列出全部文件，附带按文件名解析出的日志日期。</summary>
    public virtual async Task<IReadOnlyList<ServerLogFile>> ListAsync(CommandContext context, CancellationToken cancellationToken)
    {
        var files = new List<ServerLogFile>();

        // Component order decides nothing in the result, since the list is re-sorted at the end.
        foreach (var component in context.Project.OrderedComponents)
        {
            var pointer = await _pointers.Get(context.Platform.Family).ReadAsync(context, component.Name, cancellationToken);
            var current = pointer.Current;
            // Without a current version only the versioned logs are skipped; the service log
            // folder is still listed below.
            if (!string.IsNullOrEmpty(current))
            {
                var logDir = context.Platform.Join(context.Layout.VersionDir(component.Name, current), "Logs");
                var entries = await context.Channel.ListAsync(logDir, cancellationToken);
                files.AddRange(entries.Where(e => !e.IsDirectory).Select(e => ToFile(component.Name, current, e)));
            }

            var serviceEntries = await context.Channel.ListAsync(context.Layout.ServiceLogDir(component.Name), cancellationToken);
            files.AddRange(serviceEntries.Where(e => !e.IsDirectory).Select(e => ToFile(component.Name, null, e)));
        }

        // Newest date first; within a date, versioned files (Version not null sorts as false) come
        // before service files.
        return files
            .OrderByDescending(f => f.Date)
            .ThenBy(f => f.Component, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Version is null)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>把选中的文件从服务器拉下来，压成一个 zip。</summary>
    /// <param name="packageName">包名，不带扩展名。</param>
    public virtual async Task<ServerLogPackage> PackAsync(
        CommandContext context,
        IReadOnlyList<ServerLogFile> files,
        string outputDirectory,
        string packageName,
        IProgress<CommandOutput> progress,
        CancellationToken cancellationToken)
    {
        // Any leftover staging folder from an earlier run is removed so stale files cannot end up
        // in the zip.
        var staging = Path.Combine(outputDirectory, packageName);
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }

        Directory.CreateDirectory(staging);
        try
        {
            // Sorted so downloads and progress messages run component by component rather than by
            // date.
            var ordered = files
                .OrderBy(f => f.Component, StringComparer.OrdinalIgnoreCase)
                .ThenBy(f => f.Version is null)
                .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            long total = 0;
            for (var i = 0; i < ordered.Count; i++)
            {
                var file = ordered[i];
                // Service logs land in {component}/service/ and versioned logs directly in
                // {component}/.
                var local = Path.Combine(staging, PackagePath(file));
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);

                progress.Report(CommandOutput.Info(
                    $"下载 {i + 1}/{ordered.Count} {file.Component}/{file.Name}（{file.SizeBytes / 1024.0 / 1024.0:F1} MB）",
                    "DownloadServerLogs"));

                await context.Channel.DownloadAsync(file.RemotePath, local, null, cancellationToken);

                // 解压后用文件自己的修改时间，便于和当时发生在服务器上的事件对照。
                File.SetLastWriteTimeUtc(local, file.LastWrite.UtcDateTime);
                // The total counts the bytes actually downloaded, not the sizes reported by the
                // listing.
                total += new FileInfo(local).Length;
            }

            // An existing zip is deleted first because ZipFile.CreateFromDirectory throws when the
            // target file exists.
            var zipPath = Path.Combine(outputDirectory, packageName + ".zip");
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // With the base directory included, every entry is prefixed with the package name.
            System.IO.Compression.ZipFile.CreateFromDirectory(
                staging, zipPath, System.IO.Compression.CompressionLevel.Optimal, includeBaseDirectory: true);

            return new ServerLogPackage(zipPath, ordered.Count, total, new FileInfo(zipPath).Length);
        }
        finally
        {
            // Runs on success and failure alike, so only the zip remains in the output directory.
            Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>包内的相对路径，也是压缩包内的路径。</summary>
    public static string PackagePath(ServerLogFile file)
        => file.Version is null
            ? Path.Combine(file.Component, ServiceOutputFolder, file.Name)
            : Path.Combine(file.Component, file.Name);

    /// <summary>
    /// 包名：{项目}-{服务器}-logs-{yyyyMMdd 或 yyyyMMdd-yyyyMMdd}，两端相同时只写一个。
    /// </summary>
    public static string PackageName(string projectCode, string serverName, DateTime from, DateTime to)
    {
        // Invalid file-name characters and whitespace become underscores; " App 01 " becomes
        // "App_01".
        var name = new string(serverName.Trim()
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsWhiteSpace(c) ? '_' : c)
            .ToArray());

        // Only calendar days are compared, so a range within one day produces a single yyyyMMdd.
        var range = from.Date == to.Date
            ? from.ToString("yyyyMMdd")
            : $"{from:yyyyMMdd}-{to:yyyyMMdd}";

        // A server name that is empty after trimming drops its segment and the extra hyphen.
        return string.IsNullOrEmpty(name)
            ? $"{projectCode}-logs-{range}"
            : $"{projectCode}-{name}-logs-{range}";
    }

    /// <summary>
    /// 文件名里的日期优先：滚动写入时，文件名才是归档永远写着对的那一天。
    /// 修改时间会被拷贝、解压和回填刷掉，不能作为主依据。取第一处能解析成日期的匹配。
    /// </summary>
    public static DateTime ResolveDate(string fileName, DateTimeOffset lastWrite)
    {
        // A match such as month 13 passes the pattern but fails parsing, so the loop moves on to
        // the next match.
        foreach (Match match in DateInName.Matches(fileName))
        {
            if (DateTime.TryParseExact(
                    $"{match.Groups["y"].Value}{match.Groups["m"].Value}{match.Groups["d"].Value}",
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var date))
            {
                return date;
            }
        }

        // Falls back to the calendar day of the modification time in this machine's local time
        // zone.
        return lastWrite.ToLocalTime().Date;
    }

    /// <summary>
    /// Virtual so a subclass can change how remote entries become ServerLogFile values.
    /// </summary>
    protected virtual ServerLogFile ToFile(string component, string? version, RemoteEntry entry) =>
        new(component, version, entry.Name, entry.FullPath, entry.Size, entry.LastWrite, ResolveDate(entry.Name, entry.LastWrite));
}
