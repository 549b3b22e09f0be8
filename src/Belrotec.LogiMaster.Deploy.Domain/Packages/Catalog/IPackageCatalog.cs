using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Packages.Catalog;

/// <summary>
/// 运行时依赖清单的读取门面。
/// </summary>
public interface IPackageCatalog : ISingletonDependency
{
    IReadOnlyList<PackageCatalogEntry> Entries { get; }

    /// <summary>按依赖角色 + OS 族 + 架构筛条目。</summary>
    IReadOnlyList<PackageCatalogEntry> For(Prerequisite prerequisite, OsFamily os, string arch = "x64");

    /// <summary>
    /// An id that no entry has throws <see cref="PackageCatalogEntryNotFoundException"/>, which
    /// callers let through as the error they report.
    /// </summary>
    PackageCatalogEntry Get(string id);

    /// <summary>
    /// The catalog is a singleton, so Reload changes what Entries and For return for every caller.
    /// </summary>
    void Reload();
}
