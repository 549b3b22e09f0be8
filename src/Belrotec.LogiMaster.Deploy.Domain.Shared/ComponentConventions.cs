/*
 * Maps each ComponentKind to default naming, port, URL and start-order values through stateless
 * switch expressions, so the methods can be called in any order. Only the four hosted kinds count
 * as services. DbMigrator and Unknown get null service names, and Unknown also gets a null DLL
 * pattern. DefaultUrls builds on DefaultPort, and DefaultEntryDllPattern builds on ToPascalCase.
 */
using System.Linq;

namespace Belrotec.LogiMaster.Deploy;

/// <summary>
/// 组件约定表：给定 <see cref="ComponentKind"/>，返回探测模式、服务名前缀、默认端口等。
/// </summary>
public static class ComponentConventions
{
    /// <summary>
    /// Compile-time constant, so its value is copied into calling assemblies when they are built.
    /// </summary>
    public const string DefaultHealthPath = "/health-status";

    /// <summary>判断给定种类是否运行为服务（需设置注册/启动）。</summary>
    public static bool IsService(ComponentKind kind)
        => kind is ComponentKind.AuthServer or ComponentKind.HttpApiHost
            or ComponentKind.BlazorServer or ComponentKind.BlazorWebAssemblyHost;

    /// <summary>组件默认名。</summary>
    public static string DefaultName(ComponentKind kind) => kind switch
    {
        ComponentKind.DbMigrator => "migrator",
        ComponentKind.BlazorServer or ComponentKind.BlazorWebAssemblyHost => "blazor",
        ComponentKind.HttpApiHost => "api",
        ComponentKind.AuthServer => "auth",
        _ => "unknown",
    };

    /// <summary>主程序集 DLL 文件名模式（<c>*.&lt;PascalProjectCode&gt;&lt;后缀&gt;</c>）。</summary>
    public static string? DefaultEntryDllPattern(ComponentKind kind, string projectCode)
    {
        // Both Blazor kinds share one suffix, so they get identical patterns. Unknown yields null,
        // which makes the method return null.
        var suffix = kind switch
        {
            ComponentKind.DbMigrator => ".DbMigrator.dll",
            ComponentKind.BlazorServer or ComponentKind.BlazorWebAssemblyHost => ".Blazor.dll",
            ComponentKind.HttpApiHost => ".HttpApi.Host.dll",
            ComponentKind.AuthServer => ".AuthServer.dll",
            _ => null,
        };
        // ToPascalCase drops the separators - _ space and dot, including leading and trailing
        // spaces. It upper-cases each part's first letter and leaves the rest as is, so
        // "my_app.v2" gives "MyAppV2". For example, HttpApiHost with "order-center" gives
        // "*.OrderCenter.HttpApi.Host.dll".
        return suffix is null ? null : $"*.{ToPascalCase(projectCode)}{suffix}";
    }

    /// <summary>默认服务名：<c>&lt;lower(projectCode)&gt;[-suffix]</c>。</summary>
    public static string? DefaultServiceName(ComponentKind kind, string projectCode)
    {
        // Trimmed and lower-cased, so " Order-Center " becomes "order-center" and HttpApiHost
        // yields "order-center-api". Hyphens and other separators are kept as given, unlike in
        // ToPascalCase.
        var code = projectCode.Trim().ToLowerInvariant();
        return kind switch
        {
            ComponentKind.BlazorServer or ComponentKind.BlazorWebAssemblyHost => code,
            ComponentKind.HttpApiHost => code + "-api",
            ComponentKind.AuthServer => code + "-auth",
            _ => null,
        };
    }

    /// <summary>默认监听端口（认证 8002 / API 8001；其余服务 8000）。</summary>
    public static int DefaultPort(ComponentKind kind) => kind switch
    {
        ComponentKind.AuthServer => 8002,
        ComponentKind.HttpApiHost => 8001,
        _ => 8000,
    };

    /// <summary>默认 URL（<c>http://0.0.0.0:&lt;port&gt;</c>）。</summary>
    public static string DefaultUrls(ComponentKind kind) => $"http://0.0.0.0:{DefaultPort(kind)}";

    /// <summary>拓扑序基准：migrator 0 · auth 10 · api 20 · blazor* 30 · 其他 40。</summary>
    public static int DefaultOrder(ComponentKind kind) => kind switch
    {
        ComponentKind.DbMigrator => 0,
        ComponentKind.AuthServer => 10,
        ComponentKind.HttpApiHost => 20,
        ComponentKind.BlazorServer or ComponentKind.BlazorWebAssemblyHost => 30,
        _ => 40,
    };

    /// <summary>将 projectCode / slug 转为 PascalCase（例如 <c>hello-world</c> → <c>HelloWorld</c>）。</summary>
    public static string ToPascalCase(string code)
        => string.Concat(code
            .Split(['-', '_', ' ', '.'], System.StringSplitOptions.RemoveEmptyEntries)
            .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
}
