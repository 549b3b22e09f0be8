/*
 * Records describing an analysed deployment package: each component carries its directory inside
 * the archive, entry dll, framework details, size and warnings, while an optional patch set lists
 * loose files. PackageAnalysis counts as a patch exactly when Patch is set. For example, an
 * EntryDll of "App.Web.DLL" gives the base name "App.Web", because the suffix check ignores case.
 */
using Belrotec.LogiMaster.Deploy;

namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>组件身份。</summary>
public sealed record PackageComponent(
    string RelativeDir,
    string EntryDll,
    ComponentKind Kind,
    string? FrameworkName,
    Version? FrameworkVersion,
    bool HasBlazorBoot,
    DateTimeOffset EntryDllLastWrite,
    long SizeBytes,
    IReadOnlyList<string> Warnings)
{
    /// <summary>入口 dll 的名字（不含 .dll）。</summary>
    public string EntryDllBaseName
        => EntryDll.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? EntryDll[..^4]
            : EntryDll;
}

/// <summary>增量补丁。</summary>
public sealed record PatchSet(string SourcePath, IReadOnlyList<PatchFile> Files, DateTimeOffset StampTime);

/// <summary>
/// One loose patch file, with its local path, size and last-write time.
/// </summary>
public sealed record PatchFile(string FileName, string LocalPath, long SizeBytes, DateTimeOffset LastWrite);

public sealed record PackageAnalysis(
    string SourcePath,
    string Sha256,
    long SizeBytes,
    IReadOnlyList<PackageComponent> Components,
    PatchSet? Patch,
    DateTimeOffset StampTime)
{
    /// <summary>是否为增量包。</summary>
    public bool IsPatch => Patch is not null;
}
