/*
 * Maps a configured ServerEntry to an IShellChannel; the factory is a singleton, and creation is
 * asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Projects;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>
/// 按服务器条目创建 shell 通道。
/// </summary>
public interface IShellChannelFactory : ISingletonDependency
{
    Task<IShellChannel> CreateAsync(ServerEntry server, CancellationToken cancellationToken = default);
}
