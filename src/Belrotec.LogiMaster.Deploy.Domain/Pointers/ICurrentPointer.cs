using System;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Pointers;

/// <summary>
/// 组件 "当前版本" 指针的读写契约，按 OS 族实现。
/// </summary>
public interface ICurrentPointer
{
    /// <summary>
    /// This is the key ICurrentPointerResolver dispatches on. ReadAsync returns null when no
    /// pointer exists.
    /// </summary>
    OsFamily Family { get; }

    /// <summary>读取 current 指针。</summary>
    Task<PointerFile?> ReadAsync(CommandContext context, string component, CancellationToken cancellationToken);

    /// <summary>
    /// 把组件的当前版本切到 <paramref name="stamp"/>；progress 可选，提供时转发切换命令的输出。
    /// </summary>
    Task SwitchAsync(
        CommandContext context,
        string component,
        string stamp,
        IProgress<CommandOutput>? progress,
        CancellationToken cancellationToken);
}
