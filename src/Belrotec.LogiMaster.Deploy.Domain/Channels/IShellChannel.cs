/*
 * Describes one shell session to a target, local or remote, through which callers run commands and
 * move files once connected. Kind, OsFamily and DisplayName describe the target. Command output
 * and transfer progress go through optional IProgress callbacks, every operation accepts a
 * cancellation token, and the channel is released with DisposeAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>
/// 统一的 shell 通道抽象：本地进程与各类远程连接共用同一接口，
/// 上层不关心底层连接方式。
/// </summary>
public interface IShellChannel : IAsyncDisposable
{
    ChannelKind Kind { get; }

    OsFamily OsFamily { get; }

    string DisplayName { get; }

    /// <summary>
    /// Reflects the session state that ConnectAsync sets up.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>建立会话。</summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs one request and returns its result, and output can stream through progress while the
    /// command runs.
    /// </summary>
    Task<ShellResult> RunAsync(
        ShellRequest request,
        IProgress<CommandOutput>? progress = null,
        CancellationToken cancellationToken = default);

    Task UploadAsync(
        string localPath,
        string remotePath,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default);
    /// <summary>在远程写入文本文件。</summary>
    Task UploadTextAsync(string content, string remotePath, CancellationToken cancellationToken = default);

    /// <summary>追加写入文本文件。</summary>
    Task AppendTextAsync(string content, string remotePath, CancellationToken cancellationToken = default);

    Task DownloadAsync(
        string remotePath,
        string localPath,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>读取远程文本文件。</summary>
    Task<string?> ReadTextAsync(string remotePath, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string remotePath, CancellationToken cancellationToken = default);

    /// <summary>列出目录条目。</summary>
    Task<IReadOnlyList<RemoteEntry>> ListAsync(string remoteDirectory, CancellationToken cancellationToken = default);

    /// <summary>
    /// recursive chooses whether a directory is removed together with its contents.
    /// </summary>
    Task DeleteAsync(string remotePath, bool recursive, CancellationToken cancellationToken = default);
}
