/*
 * Reads the shared framework name and version that a runtimeconfig.json targets, either from a ZIP
 * entry or from an already parsed JSON root. It accepts a frameworks array or a single framework
 * object and prefers Microsoft.AspNetCore.App among them. When no framework is found it returns
 * Microsoft.NETCore.App with version 0.0.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>从 *.runtimeconfig.json 读取该组件面向的共享框架。</summary>
public static class RuntimeConfigReader
{
    public static (string Name, Version Version) Read(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        // Malformed JSON is not caught here; JsonDocument.Parse throws to the caller.
        using var document = JsonDocument.Parse(stream);
        return Read(document.RootElement);
    }

    public static (string Name, Version Version) Read(JsonElement root)
    {
        if (!root.TryGetProperty("runtimeOptions", out var options))
        {
            // 没有 runtimeOptions 的配置——按无明确框架版本处理
            return ("Microsoft.NETCore.App", new Version(0, 0));
        }

        var frameworks = new List<(string Name, Version Version)>();
        // When both are present, the frameworks array wins and the single framework property is
        // ignored.
        if (options.TryGetProperty("frameworks", out var array)
            && array.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in array.EnumerateArray())
            {
                frameworks.Add(ReadOne(f));
            }
        }
        else if (options.TryGetProperty("framework", out var single))
        {
            frameworks.Add(ReadOne(single));
        }

        // ASP.NET Core 框架优先，否则取第一个框架
        var aspnet = frameworks.FirstOrDefault(f => f.Name == "Microsoft.AspNetCore.App");
        // A default tuple has a null Name, which is how a missing ASP.NET Core entry is told apart
        // from a found one.
        if (aspnet.Name is not null)
        {
            return aspnet;
        }

        // ReadOne never yields a null name, so this returns the first framework and uses the
        // fallback only when the list is empty.
        return frameworks.FirstOrDefault(
            f => f.Name is not null, (Name: "Microsoft.NETCore.App", Version: new Version(0, 0)));
    }

    private static (string Name, Version Version) ReadOne(JsonElement element)
    {
        var name = element.TryGetProperty("name", out var nameElement)
            ? nameElement.GetString() ?? string.Empty
            : string.Empty;
        // A missing or unparsable version, e.g. 8.0.0-rc, becomes 0.0.
        var version = element.TryGetProperty("version", out var versionElement)
                      && Version.TryParse(versionElement.GetString(), out var parsed)
            ? parsed
            : new Version(0, 0);
        return (name, version);
    }
}
