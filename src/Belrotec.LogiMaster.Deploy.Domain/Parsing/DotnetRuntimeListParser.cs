/*
 * Turns runtime-listing text into name, version and path records, then answers questions about the
 * ASP.NET Core entries. Parse first strips NUL characters and carriage returns. It skips any line
 * that does not fit the pattern, so headers or blank lines yield nothing rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Belrotec.LogiMaster.Deploy.Parsing;

/// <summary>
/// `dotnet --list-runtimes` 输出的纯解析器。
/// 按 dotnet SDK 的实际输出格式，例如：
/// <code>
/// Microsoft.NETCore.App 8.0.5 [C:\Program Files\dotnet\shared\Microsoft.NETCore.App]
/// Microsoft.AspNetCore.App 8.0.5 [C:\Program Files\dotnet\shared\Microsoft.AspNetCore.App]
/// Microsoft.WindowsDesktop.App 8.0.5 [C:\Program Files\dotnet\shared\Microsoft.WindowsDesktop.App]
/// </code>
/// </summary>
public static class DotnetRuntimeListParser
{
    /// <summary>
    /// Only three numeric version parts are captured; a prerelease suffix such as -rc.1 is matched
    /// but dropped, so 9.0.0-rc.1 is recorded as 9.0.0.
    /// </summary>
    static readonly Regex LineRegex = new(
        @"^(?<name>[A-Za-z.]+)\s+(?<ver>\d+\.\d+\.\d+)(?:-[\w.]+)?\s+\[(?<path>.+)\]\s*$",
        RegexOptions.Compiled);

    public static IReadOnlyList<RuntimeInfo> Parse(string output)
    {
        var list = new List<RuntimeInfo>();
        var text = NssmOutputSanitizer.Clean(output).Replace("\r", string.Empty);
        foreach (var line in text.Split('\n'))
        {
            var match = LineRegex.Match(line.Trim());
            if (!match.Success) continue;
            if (!Version.TryParse(match.Groups["ver"].Value, out var ver)) continue;
            list.Add(new RuntimeInfo(match.Groups["name"].Value, ver, match.Groups["path"].Value));
        }
        return list;
    }

    /// <summary>返回已安装的最高版本的 aspnetcore（null 表示未检测到）。</summary>
    public static Version? HighestAspNetCore(IEnumerable<RuntimeInfo> runtimes)
    {
        // Names are compared case-sensitively, and because Version is a class, no match yields
        // null.
        return runtimes.Where(r => r.Name == "Microsoft.AspNetCore.App").Select(r => r.Version).OrderByDescending(v => v).FirstOrDefault();
    }

    /// <summary>返回与指定 Major.Minor 相同的最高 aspnetcore 版本（null 表示未检测到）。</summary>
    public static Version? HighestAspNetCore(IEnumerable<RuntimeInfo> runtimes, Version majorMinor)
    {
        return runtimes.Where(r => r.Name == "Microsoft.AspNetCore.App" && r.Version.Major == majorMinor.Major && r.Version.Minor == majorMinor.Minor)
            .Select(r => r.Version).OrderByDescending(v => v).FirstOrDefault();
    }

    public static bool Satisfies(IEnumerable<RuntimeInfo> runtimes, string frameworkName, Version required)
    {
        // Major and minor must equal the required ones and the full version must not be lower, so
        // installed 8.0.5 satisfies 8.0.3 but neither 8.0.6 nor 9.0.0.
        return runtimes.Any(r => r.Name == frameworkName && r.Version.Major == required.Major && r.Version.Minor == required.Minor && r.Version >= required);
    }
}

/// <summary>一行已安装的运行时。</summary>
public sealed record RuntimeInfo(string Name, Version Version, string Path);
