/*
 * EnsureLocalAsync takes one PackageCatalogEntry and reports through the same CommandOutput
 * progress type that commands use. It resolves to a local file path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Packages.Catalog;

/// <summary>
/// 把目录条目落成本地文件，返回本地路径；进度经 CommandOutput 上报。
/// </summary>
public interface IPackageDownloader : ITransientDependency
{
    Task<string> EnsureLocalAsync(
        PackageCatalogEntry entry,
        IProgress<CommandOutput>? progress,
        CancellationToken cancellationToken);
}
