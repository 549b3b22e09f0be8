using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Updates;

/// <summary>
/// 检查更新并下载更新包。
/// </summary>
public interface IUpdateChecker : ITransientDependency
{
    /// <summary>检查是否有比 <paramref name="currentVersion"/> 更新的版本。</summary>
    Task<UpdateCheckResult?> CheckAsync(Version currentVersion, CancellationToken cancellationToken = default);

    /// <summary>下载清单指向的更新包，返回落盘文件路径。</summary>
    Task<string> DownloadAsync(UpdateManifest manifest, IProgress<CommandOutput>? progress, CancellationToken cancellationToken = default);
}
