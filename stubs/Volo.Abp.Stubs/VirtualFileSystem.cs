// Stand-in for the Volo.Abp.VirtualFileSystem package (not served by the registry): a module
// assembly's embedded files, named by their folder path, seen as one read-only file tree.
using System.Reflection;

namespace Volo.Abp.VirtualFileSystem;

public class AbpVirtualFileSystemOptions
{
    public VirtualFileSetList FileSets { get; } = new();
}

/// <summary>The assemblies whose embedded files are visible; a file's path is its resource name with a leading '/'.</summary>
public class VirtualFileSetList : List<Assembly>
{
    public void AddEmbedded<TModule>()
    {
        if (!Contains(typeof(TModule).Assembly))
        {
            Add(typeof(TModule).Assembly);
        }
    }

    /// <summary>The files directly inside <paramref name="folder"/> that end with <paramref name="extension"/>.</summary>
    public IEnumerable<(string Path, Func<Stream> Open)> GetFiles(string folder, string extension)
    {
        var prefix = "/" + folder.Trim('/') + "/";
        foreach (var assembly in this)
        {
            foreach (var name in assembly.GetManifestResourceNames())
            {
                var path = "/" + name.Replace('\\', '/').TrimStart('/');
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && path.IndexOf('/', prefix.Length) < 0
                    && path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    yield return (path, () => assembly.GetManifestResourceStream(name)!);
                }
            }
        }
    }
}
