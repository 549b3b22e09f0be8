/*
 * Describes how a prerequisite installer declares its options and turns an InstallRequest into
 * deploy commands. The request carries the chosen catalog package and a string option map, which
 * steps read through the Option and Flag helpers. InstallKeys names the slots that steps use to
 * pass file paths and results to one another, including a local and a remote path per helper
 * package.
 */
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Packages;

namespace Belrotec.LogiMaster.Deploy.Installers;

/// <summary>
/// 安装器的一个选项：键、显示文本键、默认值，以及是否保密、是否必填。
/// </summary>
public sealed record InstallOptionSpec(
    string Key,
    string LabelKey,
    string? DefaultValue,
    bool IsSecret = false,
    bool IsRequired = true);

/// <summary>
/// 一次前置条件安装请求：前置条件、选定的版本包与安装选项。
/// </summary>
public sealed record InstallRequest(
    Prerequisite Prerequisite,
    PackageCatalogEntry Package,
    IReadOnlyDictionary<string, string> Options)
{
    /// <summary>
    /// Blank or whitespace-only values count as missing, and a present value is trimmed: " 8080 "
    /// yields "8080", while "  " yields fallback, or an empty string when fallback is null.
    /// </summary>
    public string Option(string key, string? fallback = null)
        => Options.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : fallback ?? string.Empty;

    /// <summary>
    /// Only values that bool.TryParse accepts ("true" or "false" in any case) are used, so "yes" or
    /// "1" return fallback.
    /// </summary>
    public bool Flag(string key, bool fallback = false)
        => Options.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : fallback;

    /// <summary>
    /// 安装器声明的辅助包与版本包自带的辅助包，忽略大小写去重后合并。
    /// </summary>
    public IReadOnlyList<string> HelperCatalogIds(IPrerequisiteInstaller installer)
        => installer.HelperCatalogIds.Concat(Package.Helpers).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}

/// <summary>
/// 安装步骤之间传递数据所用的键。
/// </summary>
public static class InstallKeys
{
    public const string LocalFile = "Install:LocalFile";
    public const string RemoteFile = "Install:RemoteFile";
    public const string Result = "Install:Result";

    /// <summary>
    /// 各辅助包的本地/远端路径键，键名含包 id。
    /// </summary>
    public static string HelperLocal(string id) => $"Install:Helper:{id}:Local";
    /// <summary>
    /// Helper keys embed the id verbatim, so a key is written and read back under the same id
    /// spelling; HelperCatalogIds removes case-only duplicates but keeps the first spelling it
    /// meets.
    /// </summary>
    public static string HelperRemote(string id) => $"Install:Helper:{id}:Remote";
}

/// <summary>
/// 前置条件安装器：把安装请求翻译为部署步骤。
/// </summary>
public interface IPrerequisiteInstaller
{
    Prerequisite Prerequisite { get; }

    OsFamily Family { get; }

    IReadOnlyList<InstallOptionSpec> OptionSpecs { get; }

    IReadOnlyList<IDeployCommand> BuildSteps(InstallRequest request, CommandContext context);

    /// <summary>
    /// 安装器对应的服务宿主种类；默认不指定。
    /// </summary>
    ServiceHostKind? ServiceHost => null;

    /// <summary>
    /// 安装器用到的辅助包 id；默认没有。
    /// </summary>
    IReadOnlyList<string> HelperCatalogIds => [];
}
