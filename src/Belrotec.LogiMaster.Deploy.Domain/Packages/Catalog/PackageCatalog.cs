/*
 * Caches the package catalog for the process. The first read of Entries loads the embedded JSON,
 * replaces or adds entries from an optional local override file by id, and migrates each URL.
 * Reload clears the cache so the next read loads again. For filters by prerequisite, OS and
 * architecture, hides helper packages and sorts the newest version first. ForServer further splits
 * .NET runtime entries by whether the server runs in Docker.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Volo.Abp.DependencyInjection;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Updates;

namespace Belrotec.LogiMaster.Deploy.Packages.Catalog;

/// <summary>
/// 版本目录的进程级缓存。首次读取时加载内置目录并合并本地覆盖文件；
/// 调用 Reload 后下次读取重新加载。
/// </summary>
public class PackageCatalog(LocalPaths paths) : IPackageCatalog, ISingletonDependency
{
    /// <summary>
    /// Case-insensitive property names and string-named enums let the embedded file and the
    /// override file share one JSON format.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly LocalPaths _paths = paths;

    private IReadOnlyList<PackageCatalogEntry>? _entries;
    private readonly object _lock = new();

    public IReadOnlyList<PackageCatalogEntry> Entries
    {
        get
        {
            lock (_lock)
            {
                // Load runs under the lock, so concurrent first readers trigger a single load; if
                // Load throws, nothing is cached and the next read tries again.
                return _entries ??= Load();
            }
        }
    }

    public IReadOnlyList<PackageCatalogEntry> For(Prerequisite prerequisite, OsFamily os, string arch = "x64")
    {
        return Entries.Where(e => e.Prerequisite == prerequisite && e.Os == os && string.Equals(e.Arch, arch, StringComparison.OrdinalIgnoreCase))
            .Where(e => !IsHelper(e))
            .OrderByDescending(e => ParseVersion(e.Version))
            .ToList();
    }

    public PackageCatalogEntry Get(string id)
        => Entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase))
           ?? throw new PackageCatalogEntryNotFoundException(id, OsFamily.Windows);

    public void Reload()
    {
        lock (_lock)
        {
            // Only the cached reference is cleared; lists already returned to callers stay as they
            // were.
            _entries = null;
        }
    }

    /// <summary>
    /// 辅助包（自身标记为辅助包，或 id 以 vc-redist 开头的 VC++ 运行库）不作为常规选项列出。
    /// </summary>
    public static bool IsHelper(PackageCatalogEntry entry)
        => entry.IsHelper || entry.Id.StartsWith("vc-redist", StringComparison.OrdinalIgnoreCase);

    private IReadOnlyList<PackageCatalogEntry> Load()
    {
        var entries = LoadMerged();
        foreach (var entry in entries)
        {
            // Migration runs after merging, so override entries get their URLs migrated as well.
            entry.Url = ReleaseUrlMigrator.Migrate(entry.Url);
        }

        return entries;
    }

    private IReadOnlyList<PackageCatalogEntry> LoadMerged()
    {
        var builtIn = LoadBuiltIn();
        var overridePath = _paths.PackageCatalogOverrideFile;
        if (!File.Exists(overridePath))
        {
            return builtIn;
        }

        try
        {
            var overlay = JsonSerializer.Deserialize<List<PackageCatalogEntry>>(File.ReadAllText(overridePath), Options) ?? [];
            var byId = builtIn.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var entry in overlay.Where(e => !string.IsNullOrWhiteSpace(e.Id)))
            {
                // An override entry replaces the built-in entry with the same id, ignoring case,
                // and a new id adds an entry; entries with a blank id are skipped.
                byId[entry.Id] = entry;
            }

            return byId.Values.ToList();
        }
        catch (Exception ex)
        {
            // Any read or JSON error in the override file surfaces as one
            // InvalidOperationException naming the file, with the original error as its inner
            // exception.
            throw new InvalidOperationException($"package-catalog.json 无法解析：{ex.Message}", ex);
        }
    }

    /// <summary>读取程序集内嵌的版本目录。</summary>
    public static IReadOnlyList<PackageCatalogEntry> LoadBuiltIn()
    {
        var assembly = typeof(PackageCatalog).Assembly;
        // Matching by suffix lets the resource's namespace prefix vary; First throws when no
        // resource name matches.
        var resource = assembly.GetManifestResourceNames().First(n => n.EndsWith("package-catalog.json", StringComparison.OrdinalIgnoreCase));
        using var stream = assembly.GetManifestResourceStream(resource)!;
        return JsonSerializer.Deserialize<List<PackageCatalogEntry>>(stream, Options) ?? [];
    }

    /// <summary>按名称后缀读取程序集内嵌的文本资源，换行归一化为 LF。</summary>
    public static string ReadEmbeddedText(string suffix)
    {
        var assembly = typeof(PackageCatalog).Assembly;
        var resource = assembly.GetManifestResourceNames().First(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Replace("\r\n", "\n");
    }

    private static Version ParseVersion(string text)
    {
        // Only the leading digits and dots are kept: "8.0.11-rc1" becomes 8.0.11, "9" becomes
        // "9.0", and text such as "latest" falls back to 0.0, which sorts last.
        var numeric = new string(text.TakeWhile(c => char.IsDigit(c) || c is '.').ToArray());
        return Version.TryParse(numeric.Contains('.') ? numeric : numeric + ".0", out var v) ? v : new Version(0, 0);
    }
}

public static class PackageCatalogExtensions
{
    /// <summary>
    /// 按服务器过滤目录条目：对 .NET 运行时，按服务器是否以镜像方式运行筛选对应的安装方式。
    /// </summary>
    public static IReadOnlyList<PackageCatalogEntry> ForServer(this IPackageCatalog catalog, Prerequisite prerequisite, Projects.ServerEntry server)
    {
        var all = catalog.For(prerequisite, server.Os);
        // Only the .NET runtime is split by hosting; other prerequisites are returned exactly as
        // For gives them.
        if (prerequisite != Prerequisite.DotnetRuntime)
        {
            return all;
        }

        var wantsImage = server.EffectiveServiceHost == ServiceHostKind.Docker;
        // Image-hosted servers get only DockerImage entries. All other servers get every entry
        // except those.
        return all.Where(e => (e.InstallKind == InstallKind.DockerImage) == wantsImage).ToList();
    }
}
