/*
 * Reads and writes deployment metadata on the target through a command context. This covers one
 * deploy record per component and stamp, the list of deployed versions per component, and a
 * history of events that this contract only appends to and reads back, capped by take.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Commands;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Versions;

public interface IRemoteVersionStore : ITransientDependency
{
    Task WriteDeployRecordAsync(CommandContext context, DeployRecord record, CancellationToken cancellationToken);

    /// <summary>
    /// A null result means no record was read for that component and stamp.
    /// </summary>
    Task<DeployRecord?> ReadDeployRecordAsync(CommandContext context, string component, string stamp, CancellationToken cancellationToken);

    /// <summary>列出该组件已部署的版本。</summary>
    Task<IReadOnlyList<VersionInfo>> ListVersionsAsync(CommandContext context, string component, CancellationToken cancellationToken);

    /// <summary>
    /// 向远端追加一条历史事件。
    /// </summary>
    Task AppendHistoryAsync(CommandContext context, HistoryEvent historyEvent, CancellationToken cancellationToken);

    /// <summary>
    /// 读远端历史，最多 <paramref name="take"/> 条。
    /// </summary>
    Task<IReadOnlyList<HistoryEvent>> ReadHistoryAsync(CommandContext context, int take, CancellationToken cancellationToken);
}
