// Stand-in for the Volo.Abp.Localization package (not served by the registry): JSON resources read
// from the virtual file system, served through IStringLocalizer / IStringLocalizerFactory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.Modularity;
using Volo.Abp.VirtualFileSystem;

namespace Volo.Abp.Localization;

/// <summary>Registers the JSON string localizer for the resources configured in <see cref="AbpLocalizationOptions"/>.</summary>
public class AbpLocalizationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.Replace(ServiceDescriptor.Singleton<IStringLocalizerFactory, AbpStringLocalizerFactory>());
        context.Services.Replace(ServiceDescriptor.Transient(typeof(IStringLocalizer<>), typeof(StringLocalizer<>)));
    }
}

/// <summary>Names a localization resource type.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class LocalizationResourceNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>The localization resources and the default one.</summary>
public class AbpLocalizationOptions
{
    public LocalizationResourceDictionary Resources { get; } = new();

    public Type? DefaultResourceType { get; set; }
}

/// <summary>Resources by their type.</summary>
public class LocalizationResourceDictionary : Dictionary<Type, LocalizationResource>
{
    public LocalizationResource Add<TResource>(string defaultCultureName)
    {
        var resource = new LocalizationResource(typeof(TResource), defaultCultureName);
        this[typeof(TResource)] = resource;
        return resource;
    }
}

/// <summary>One resource: its default culture and the virtual folders that hold its <c>&lt;culture&gt;.json</c> files.</summary>
public class LocalizationResource(Type resourceType, string defaultCultureName)
{
    public Type ResourceType { get; } = resourceType;

    public string DefaultCultureName { get; } = defaultCultureName;

    public List<string> VirtualJsonPaths { get; } = [];

    public LocalizationResource AddVirtualJson(string virtualPath)
    {
        VirtualJsonPaths.Add(virtualPath);
        return this;
    }
}

/// <summary>Creates one localizer per resource, reading its JSON files once.</summary>
public class AbpStringLocalizerFactory(
    IOptions<AbpLocalizationOptions> options,
    IOptions<AbpVirtualFileSystemOptions> fileSystem) : IStringLocalizerFactory
{
    private readonly ConcurrentDictionary<Type, JsonStringLocalizer> _localizers = new();

    public IStringLocalizer Create(Type resourceSource)
        => _localizers.GetOrAdd(resourceSource, type =>
        {
            if (!options.Value.Resources.TryGetValue(type, out var resource))
            {
                // An unconfigured type throws here, whereas ABP's factory hands such a type on to
                // the inner Microsoft factory.
                throw new InvalidOperationException($"No localization resource is configured for {type.FullName}.");
            }

            return new JsonStringLocalizer(resource, LoadTexts(resource));
        });

    public IStringLocalizer Create(string baseName, string location)
    {
        var resource = options.Value.Resources.Values.FirstOrDefault(r =>
            r.ResourceType.GetCustomAttribute<LocalizationResourceNameAttribute>()?.Name == baseName
            || r.ResourceType.FullName == baseName);
        return resource is null
            ? throw new InvalidOperationException($"No localization resource is named {baseName}.")
            : Create(resource.ResourceType);
    }

    private Dictionary<string, Dictionary<string, string>> LoadTexts(LocalizationResource resource)
    {
        var byCulture = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in resource.VirtualJsonPaths)
        {
            foreach (var (_, open) in fileSystem.Value.FileSets.GetFiles(path, ".json"))
            {
                using var stream = open();
                using var document = JsonDocument.Parse(stream);
                var culture = document.RootElement.GetProperty("culture").GetString() ?? string.Empty;
                if (!byCulture.TryGetValue(culture, out var texts))
                {
                    byCulture[culture] = texts = new Dictionary<string, string>(StringComparer.Ordinal);
                }

                if (document.RootElement.TryGetProperty("texts", out var entries))
                {
                    foreach (var entry in entries.EnumerateObject())
                    {
                        texts[entry.Name] = entry.Value.GetString() ?? string.Empty;
                    }
                }
            }
        }

        return byCulture;
    }
}

/// <summary>
/// Looks a key up in the current UI culture, its parents, then the resource's default culture;
/// a key found nowhere comes back as itself with <see cref="LocalizedString.ResourceNotFound"/> set.
/// </summary>
public class JsonStringLocalizer(LocalizationResource resource, Dictionary<string, Dictionary<string, string>> texts)
    : IStringLocalizer
{
    public LocalizedString this[string name]
        => Find(name) is { } value ? new LocalizedString(name, value) : new LocalizedString(name, name, resourceNotFound: true);

    public LocalizedString this[string name, params object[] arguments]
    {
        get
        {
            var text = this[name];
            return new LocalizedString(name, string.Format(CultureInfo.CurrentCulture, text.Value, arguments), text.ResourceNotFound);
        }
    }

    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        => Cultures(includeParentCultures)
            .SelectMany(c => texts.TryGetValue(c, out var t) ? t.Keys : Enumerable.Empty<string>())
            .Distinct()
            .Select(key => this[key]);

    private string? Find(string name)
    {
        foreach (var culture in Cultures(true))
        {
            if (texts.TryGetValue(culture, out var t) && t.TryGetValue(name, out var value))
            {
                return value;
            }
        }

        return null;
    }

    private IEnumerable<string> Cultures(bool includeParents)
    {
        for (var culture = CultureInfo.CurrentUICulture; culture.Name.Length > 0; culture = culture.Parent)
        {
            yield return culture.Name;
            if (!includeParents)
            {
                yield break;
            }
        }

        yield return resource.DefaultCultureName;
    }
}
