/*
 * Turns an entry assembly file name, plus two facts about that folder's wwwroot/_framework
 * contents, into a ComponentKind, and gives each kind a sort key for combined deployment. Classify
 * checks the name suffixes first, then the Blazor boot flag, then the server-side Blazor suffixes.
 * So an entry named Acme.HttpApi.Host is an HttpApiHost even if it ships Blazor boot files.
 * Anything left over becomes Unknown, with one warning added to the caller's list.
 */
using System;
using System.Collections.Generic;
namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>
/// 组件识别。消歧顺序固定：先认三类按名字识别的组件，
/// 再认带 Blazor 启动文件的 WebAssembly 宿主，再认 Blazor 服务端宿主，仍未识别则按 Web 处理并给出警告。
/// </summary>
public static class ComponentClassifier
{
    public static ComponentKind Classify(
        string entryDll, bool hasBlazorBoot, bool hasFrameworkDir, string frameworkName,
        List<string> warnings)
    {
        // Strips a trailing .dll in any case so the suffix checks compare the bare name, e.g.
        // Acme.AuthServer.DLL becomes Acme.AuthServer; a name without .dll is used unchanged.
        var baseName = entryDll.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? entryDll[..^4]
            : entryDll;

        if (baseName.EndsWith(".DbMigrator", StringComparison.OrdinalIgnoreCase))
        {
            return ComponentKind.DbMigrator;
        }

        if (baseName.EndsWith(".AuthServer", StringComparison.OrdinalIgnoreCase))
        {
            return ComponentKind.AuthServer;
        }

        if (baseName.EndsWith(".HttpApi.Host", StringComparison.OrdinalIgnoreCase))
        {
            return ComponentKind.HttpApiHost;
        }

        // 带 Blazor 启动文件即为 WebAssembly 宿主
        if (hasBlazorBoot)
        {
            return ComponentKind.BlazorWebAssemblyHost;
        }

        // .Blazor / .Blazor.Server.Host / .Blazor.Server：不带 wwwroot/_framework/ 的服务端宿主
        if (!hasFrameworkDir
            && (baseName.EndsWith(".Blazor", StringComparison.OrdinalIgnoreCase)
                || baseName.EndsWith(".Blazor.Server.Host", StringComparison.OrdinalIgnoreCase)
                || baseName.EndsWith(".Blazor.Server", StringComparison.OrdinalIgnoreCase)))
        {
            return ComponentKind.BlazorServer;
        }

        // The warning text depends only on whether the framework is ASP.NET Core; both branches
        // return Unknown.
        warnings.Add(frameworkName == "Microsoft.AspNetCore.App"
            ? "无法从入口程序集名识别类型，按 Web 宿主处理，请手工选择组件"
            : "非 Web 程序，请手工确认组件类型");
        return ComponentKind.Unknown;
    }

    /// <summary>合并部署的补丁顺序键：Migrator &lt; Auth &lt; WebApi &lt; Blazor &lt; Web。</summary>
    public static int DeployOrder(ComponentKind kind) => kind switch
    {
        ComponentKind.DbMigrator => 0,
        ComponentKind.AuthServer => 10,
        ComponentKind.HttpApiHost => 20,
        ComponentKind.BlazorServer => 30,
        ComponentKind.BlazorWebAssemblyHost => 30,
        _ => 40
    };
}
