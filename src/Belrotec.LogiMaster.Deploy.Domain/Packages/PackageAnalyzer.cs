/*
 * Turns a user's path selection into a PackageAnalysis without writing anything to disk. A single
 * .zip path is scanned for *.runtimeconfig.json manifests. Each manifest is paired with a
 * same-named .dll and .deps.json in its folder to build one classified PackageComponent.
 * Components nested under another component's folder are dropped, and an archive with no usable
 * manifest falls back to one patch set of all its files. Any other selection is treated as loose
 * files forming a patch set with no components, and both routes run on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Belrotec.LogiMaster.Deploy.Channels;
using Volo.Abp.DependencyInjection;
namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>包分析的生产实现：只读打开 ZIP，不做任何写盘。</summary>
public class PackageAnalyzer : IPackageAnalyzer, ITransientDependency
{
    public async Task<PackageAnalysis> AnalyzeAsync(
        [NotNull] IReadOnlyList<string> paths,
        IProgress<CommandOutput> progress = null,
        CancellationToken cancellationToken = default)
    {
        // An empty selection is rejected before any work starts.
        if (paths.Count == 0)
        {
            throw new PackageNoComponentFoundException();
        }

        // Only exactly one path ending in .zip takes the archive route; a .zip among several
        // selected paths is handled as a loose file.
        if (paths.Count == 1 && paths[0].EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // The token only keeps the work from starting; once running, the analysis does not
            // check it.
            return await Task.Run(
                () => AnalyzeZip(paths[0], progress), cancellationToken);
        }

        return await Task.Run(() => AnalyzeLooseFiles(paths), cancellationToken);
    }

    /// <summary>散装文件“多选”或“选文件夹”：全部作为补丁文件入册，不载入入口清单。</summary>
    protected virtual PackageAnalysis AnalyzeLooseFiles(IReadOnlyList<string> paths)
    {
        var files = new List<PatchFile>();
        foreach (var path in paths)
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                // 非文件项一票否决，绝不静默跳过
                throw new PackageNotZipException(Path.GetFileName(path));
            }

            files.Add(new PatchFile(
                file.Name, file.FullName, file.Length, file.LastWriteTime));
        }

        // files cannot be empty here: paths has at least one item and each missing one has already
        // thrown, so Max is safe.
        var newestTimestamp = files.Max(f => f.LastWrite);

        // 多选时以第一个文件所在目录为来源路径，单选时即该路径本身
        var sourcePath = paths.Count == 1
            ? paths[0]
            : Path.GetDirectoryName(paths[0]) ?? paths[0];
        var sourcePatchSet = new PatchSet(sourcePath, files, newestTimestamp);
        // The digest is computed from paths[0] alone, while the size is the sum over all selected
        // files.
        return new PackageAnalysis(
            sourcePatchSet.SourcePath,
            Sha256Of(paths[0]),
            files.Sum(f => f.SizeBytes),
            Array.Empty<PackageComponent>(),
            sourcePatchSet,
            newestTimestamp);
    }

    /// <summary>ZIP：按入口清单识别每一个可部署组件；解析失败一票否决。</summary>
    protected virtual PackageAnalysis AnalyzeZip(string zipPath, IProgress<CommandOutput> progress)
    {
        ZipArchive archive;
        // Any exception while opening, e.g. a missing or non-ZIP file, is reported as
        // PackageNotZipException carrying only the file name.
        try
        {
            archive = LegacyZip.OpenRead(zipPath);
        }
        catch (Exception)
        {
            throw new PackageNotZipException(Path.GetFileName(zipPath));
        }

        using (archive)
        {
            // Runs before any entry is inspected, so an archive with even one unreadable name
            // fails as a whole instead of yielding partial components.
            LegacyZip.EnsureReadableNames(Path.GetFileName(zipPath), archive.Entries);

            // Entries ending in / are directory markers and are left out of every later lookup,
            // count and size.
            var fileEntries = archive.Entries.Where(e => !e.FullName.EndsWith("/")).ToList();
            // Groups entries by folder, ignoring case; root-level entries share the empty key,
            // e.g. App/a.dll goes under App and readme.txt under the empty key.
            var byDir = fileEntries.GroupBy(
                    e => DirectoryOf(e.FullName), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            var components = new List<PackageComponent>();
            var entryDllsWithoutDeps = new List<string>();
            foreach (var entry in fileEntries.Where(
                         e => e.Name.EndsWith(
                             ".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)))
            {
                var dir = DirectoryOf(entry.FullName);
                // Strips the fixed suffix, e.g. App/Acme.Web.runtimeconfig.json gives dir App and
                // base name Acme.Web.
                var baseName = entry.Name[..^".runtimeconfig.json".Length];

                if (baseName.EndsWith(".Client", StringComparison.OrdinalIgnoreCase))
                {
                    continue; // 浏览器侧程序集，随宿主一起部署，不单独建组件
                }

                // The manifest itself is a file entry in dir, so this lookup always finds a group.
                var dirEntries = byDir[dir];
                var assemblyEntry = dirEntries.FirstOrDefault(
                    e => e.Name.Equals(baseName + ".dll", StringComparison.OrdinalIgnoreCase));
                var depsEntry = dirEntries.FirstOrDefault(
                    e => e.Name.Equals(baseName + ".deps.json", StringComparison.OrdinalIgnoreCase));

                if (assemblyEntry is null)
                {
                    progress?.Report(
                        CommandOutput.Info($"跳过 {entry.FullName}：没有同名程序集，视为附带工具", "Analyze"));
                    continue;
                }

                // A folder with the .dll but no .deps.json yields no component; the name is kept
                // only to explain an otherwise empty result.
                if (depsEntry is null)
                {
                    entryDllsWithoutDeps.Add(assemblyEntry.Name);
                    continue;
                }

                var (frameworkName, frameworkVersion) = RuntimeConfigReader.Read(entry);
                var prefix = dir.Length == 0 ? string.Empty : dir + "/";
                // Looks anywhere under this folder's wwwroot/_framework/, subfolders included, for
                // either boot file name.
                var hasBlazorBoot = fileEntries.Any(
                    e => e.FullName.StartsWith(
                        prefix + "wwwroot/_framework/", StringComparison.OrdinalIgnoreCase)
                    && (e.Name.Equals("blazor.boot.json", StringComparison.OrdinalIgnoreCase)
                        || e.Name.Equals("blazor.webassembly.js", StringComparison.OrdinalIgnoreCase)));
                var hasFrameworkDir = fileEntries.Any(
                    e => e.FullName.StartsWith(
                        prefix + "wwwroot/_framework/", StringComparison.OrdinalIgnoreCase));

                var warnings = new List<string>();
                var kind = ComponentClassifier.Classify(
                    assemblyEntry.Name, hasBlazorBoot, hasFrameworkDir, frameworkName, warnings);

                // Only the component's own folder is checked, not subfolders; the warning below
                // fires when the file is present, so at most one of the two warnings applies.
                if (kind == ComponentKind.DbMigrator
                    && !dirEntries.Any(e => e.Name.Equals(
                        "appsettings.Production.json", StringComparison.OrdinalIgnoreCase)))
                {
                    warnings.Add(
                        "缺少 appsettings.Production.json，迁移将使用包内 appsettings.json");
                }

                // 发布器自动复制的同名文件：部署时会被受保护的服务器 shared 文件覆盖
                // 这是包里配置项不生效的常见原因
                if (dirEntries.Any(e => e.Name.Equals(
                        "appsettings.Production.json", StringComparison.OrdinalIgnoreCase)))
                {
                    warnings.Add(
                        "包内含 appsettings.Production.json，部署时会被服务器 shared 目录里的同名文件覆盖");
                }

                // A root component (empty dir) counts the whole archive; otherwise every entry
                // under dir/, subfolders included, e.g. App/wwwroot/x.js counts toward App.
                var componentSize = fileEntries
                    .Where(e => dir.Length == 0
                        || e.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Sum(e => e.Length);
                components.Add(new PackageComponent(
                    dir,
                    assemblyEntry.Name,
                    kind,
                    frameworkName,
                    frameworkVersion,
                    hasBlazorBoot,
                    assemblyEntry.LastWriteTime,
                    componentSize,
                    warnings));

                progress?.Report(CommandOutput.Info(
                    $"组件 [{(dir.Length == 0 ? "." : dir)}] {assemblyEntry.Name} → {kind}, {frameworkName} {frameworkVersion}",
                    "Analyze"));
            }

            // 父组件的文件树覆盖其子组件：子目录的补丁文件已经含在父组件的文件树里，
            // 单独保留子组件会让它被重复部署两次
            components = components
                .Where(c => !components.Any(
                    o => o != c && (o.RelativeDir.Length == 0 ? c.RelativeDir.Length > 0 : c.RelativeDir.StartsWith(
                        o.RelativeDir + "/", StringComparison.OrdinalIgnoreCase))))
                .OrderBy(c => c.RelativeDir, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Digest and size describe the ZIP file on disk, not the uncompressed entries.
            var archiveSha256 = Sha256Of(zipPath);
            var archiveSizeBytes = new FileInfo(zipPath).Length;
            // 有入口程序集却缺少 .deps.json 的目录，且没有识别出任何组件时，报告第一个这样的程序集
            if (components.Count == 0 && entryDllsWithoutDeps.Count > 0)
            {
                throw new PackageEntryDllMissingDepsException(entryDllsWithoutDeps[0]);
            }

            // Also reached when every manifest was a .Client one or had no same-named .dll; each
            // patch file points into the archive as zipPath::entry, e.g. pkg.zip::App/a.dll.
            if (components.Count == 0)
            {
                // 没有任何入口清单 → 回退为单补丁包导入
                var patchFiles = fileEntries
                    .Select(e => new PatchFile(
                        e.Name, zipPath + "::" + e.FullName, e.Length, e.LastWriteTime))
                    .ToList();
                // Only an archive with no file entries at all ends up here, because every file
                // entry becomes a patch file.
                if (patchFiles.Count == 0)
                {
                    throw new PackageNoComponentFoundException();
                }

                var maxLastWrite = patchFiles.Max(f => f.LastWrite);
                var looseSourcePatchSet = new PatchSet(zipPath, patchFiles, maxLastWrite);
                return new PackageAnalysis(
                    zipPath, archiveSha256, archiveSizeBytes,
                    components, looseSourcePatchSet, maxLastWrite);
            }

            // With components found, the patch set is null and the timestamp is the newest
            // entry-assembly write time among the components kept.
            var timestamp = components.Max(c => c.EntryDllLastWrite);
            return new PackageAnalysis(
                zipPath, archiveSha256, archiveSizeBytes, components, null, timestamp);
        }
    }

    /// <summary>
    /// Folder part of a ZIP path using forward slashes, e.g. a/b/c.dll gives a/b and c.dll gives
    /// the empty string.
    /// </summary>
    private static string DirectoryOf(string fullName)
    {
        var slash = fullName.LastIndexOf('/');
        return slash < 0 ? string.Empty : fullName[..slash];
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    public static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
