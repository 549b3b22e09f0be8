using System;
using System.Text.RegularExpressions;

namespace Belrotec.LogiMaster.Deploy.Parsing;

/// <summary>nssm 标准输出清理器。</summary>
/// <remarks>
/// nssm 输出 UTF-16 LE，读为 UTF-8 后每个 ASCII 字符之间夹杂 NUL；
/// 可能带 BOM。只要输出中存在 `Version X.Y.Z` 形式即可提取版本号。
/// </remarks>
public static class NssmOutputSanitizer
{
    /// <summary>
    /// Needs at least two numeric parts and matches case-insensitively. Only the first occurrence
    /// is used.
    /// </summary>
    static readonly Regex VersionRegex = new(
        @"Version\s+(?<ver>\d+(?:\.\d+)+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>移除所有 0 字节（UTF-16 LE 被读为 UTF-8 的副作用）。不截断 BOM。</summary>
    public static string Clean(string output)
    {
        // Null input becomes empty. A BOM character is left in place.
        return (output ?? string.Empty).Replace("\0", string.Empty);
    }

    /// <summary>提取 `Version X.Y.Z` 中的版本号串；提取不到返回 null。</summary>
    public static string? ExtractVersion(string output)
    {
        var match = VersionRegex.Match(Clean(output));
        // For example, "Version 2.24 64-bit" yields "2.24".
        return match.Success ? match.Groups["ver"].Value : null;
    }
}
