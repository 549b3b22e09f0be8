/*
 * Runs the channel operations on the machine this process runs on: scripts run as child processes
 * built by the injected platform, and file operations map "remote" paths straight onto the local
 * file system through Path.GetFullPath. RunAsync wraps the script, falls back to a temporary
 * script file when the command line is too long, streams each output line both into buffers and to
 * the progress sink, and enforces a timeout linked to the caller's token. Connecting and disposing
 * only toggle IsConnected, so the file and listing methods work regardless of that flag.
 */
using System.Diagnostics;
using System.Text;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>
/// The channel seam's "local" member: the same operations the SSH channel provides, executed on
/// the operator-local machine. stdout/stderr stream line by line; cancellation kills the process
/// tree; transfers report IProgress&lt;TransferProgress&gt;.
/// </summary>
public class LocalShellChannel : IShellChannel
{
    private readonly ServerEntry _server;
    private readonly IPlatform _platform;
    private readonly DeployOptions _options;

    public LocalShellChannel(ServerEntry server, IPlatform platform, DeployOptions options)
    {
        _server = server;
        _platform = platform;
        _options = options;
    }

    public ChannelKind Kind => ChannelKind.Local;

    public OsFamily OsFamily => _platform.Family;

    public string DisplayName => "localhost";

    public bool IsConnected { get; private set; }

    /// <summary>
    /// No session is needed locally, so connecting only marks the channel as connected and
    /// completes synchronously.
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        IsConnected = true;
        return Task.CompletedTask;
    }

    public async Task<ShellResult> RunAsync(ShellRequest request, IProgress<CommandOutput>? progress = null, CancellationToken cancellationToken = default)
    {
        // The script is wrapped (with elevation if requested) and turned into an invocation first;
        // only then is the command-line length known and compared against the platform limit.
        var wrapped = _platform.WrapScript(request.Script, request.UseElevation);
        var invocation = _platform.BuildInvocation(wrapped, request.UseElevation);
        string? tempScript = null;
        if (invocation.CommandLine.Length > _platform.MaxInlineCommandLength)
        {
            // Oversized script: write it to a file and execute that instead of one unbounded
            // command line.
            tempScript = Path.Combine(Path.GetTempPath(), $"logimaster-deploy-{Guid.NewGuid():N}{_platform.ScriptFileExtension}");
            // On Windows the script file is written as UTF-8 with a byte-order mark; bash would read
            // a mark as part of the first command, so Linux gets none, like the text uploads below.
            await File.WriteAllTextAsync(tempScript, wrapped, new UTF8Encoding(_platform.Family == OsFamily.Windows), cancellationToken);
            // The temporary path is passed with backslashes replaced by forward slashes, and
            // elevation is applied again for the file-based invocation.
            invocation = _platform.BuildFileInvocation(tempScript.Replace('\\', '/'), request.UseElevation);
        }

        // A per-request timeout wins; otherwise the configured seconds apply, e.g.
        // CommandTimeoutSeconds 300 gives a five-minute limit for the whole run.
        var timeout = request.Timeout ?? TimeSpan.FromSeconds(_options.CommandTimeoutSeconds);
        var stopwatch = Stopwatch.StartNew();
        var startInfo = new ProcessStartInfo(invocation.FileName, invocation.Arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        try
        {
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            // Each line is appended to its buffer and reported as it arrives; the null Data event
            // that marks the end of the stream is ignored.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    stdout.AppendLine(e.Data);
                    progress?.Report(CommandOutput.Stdout(e.Data, request.CommandName));
                }
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    stderr.AppendLine(e.Data);
                    progress?.Report(CommandOutput.Stderr(e.Data, request.CommandName));
                }
            };
            // The handlers are attached before reading begins, and the asynchronous line reads can
            // only start after Start; without them no output events are raised.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The timeout covers the whole run: kill and fail closed.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            try
            {
                // The linked token fires on either caller cancellation or the timeout, so the
                // catch below has to tell the two apart.
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // The whole process tree is killed so that shells started by the wrapper do
                    // not outlive the run.
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Already exited / not killable: nothing more to do.
                }

                // Caller cancellation propagates as OperationCanceledException; only a timeout
                // becomes ChannelCommandTimeoutException, carrying whole seconds, e.g. a
                // 90.5-second timeout reports 90.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new ChannelCommandTimeoutException((int)timeout.TotalSeconds);
            }

            // A non-zero exit code is returned, not thrown; the caller decides whether it counts
            // as a failure. Elapsed includes process start-up.
            return new ShellResult(process.ExitCode, stdout.ToString(), stderr.ToString(), stopwatch.Elapsed);
        }
        finally
        {
            // Runs on success, timeout and cancellation alike, so the temporary script is removed
            // in each case; a failed delete is swallowed.
            if (tempScript != null)
            {
                try
                {
                    File.Delete(tempScript);
                }
                catch
                {
                    // Best effort.
                }
            }
        }
    }

    public async Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Parent directories of the target are created first, and File.Create overwrites any
        // existing target file.
        var target = Native(remotePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var total = new FileInfo(localPath).Length;
        await using var source = File.OpenRead(localPath);
        await using var dest = File.Create(target);
        // Copies in 1 MiB chunks and reports cumulative bytes after each one, e.g. a 2.5 MiB file
        // reports 1 MiB, 2 MiB, then 2.5 MiB of 2.5 MiB; an empty file reports nothing.
        var buffer = new byte[1024 * 1024];
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copied += read;
            progress?.Report(new TransferProgress(copied, total));
        }
    }

    public Task UploadTextAsync(string content, string remotePath, CancellationToken cancellationToken = default)
    {
        var target = Native(remotePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Written as UTF-8 without a byte-order mark, replacing any existing file.
        return File.WriteAllTextAsync(target, content, new UTF8Encoding(false), cancellationToken);
    }

    public Task AppendTextAsync(string content, string remotePath, CancellationToken cancellationToken = default)
    {
        var target = Native(remotePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Appends with the same BOM-less UTF-8 encoding; a missing file is created.
        return File.AppendAllTextAsync(target, content, new UTF8Encoding(false), cancellationToken);
    }

    public Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Downloading is the same local copy with source and target swapped; the local path is
        // normalised by UploadAsync's own Native call, which also creates its parent directory.
        return UploadAsync(Native(remotePath), localPath, progress, cancellationToken);
    }

    public Task<string> ReadTextAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        return File.ReadAllTextAsync(Native(remotePath), cancellationToken);
    }

    public Task<bool> ExistsAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        var target = Native(remotePath);
        // True for either a file or a directory at that path.
        return Task.FromResult(File.Exists(target) || Directory.Exists(target));
    }

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string remoteDirectory, CancellationToken cancellationToken = default)
    {
        var directory = new DirectoryInfo(Native(remoteDirectory));
        if (!directory.Exists)
        {
            // A missing directory yields an empty list rather than an exception.
            return Task.FromResult<IReadOnlyList<RemoteEntry>>(Array.Empty<RemoteEntry>());
        }

        // Full paths are joined from the caller's remoteDirectory string, not from the resolved
        // native path, so they keep the caller's form; directories report a length of 0.
        IReadOnlyList<RemoteEntry> entries = directory.EnumerateFileSystemInfos()
            .Select(f => new RemoteEntry(
                f.Name,
                _platform.Join(remoteDirectory, f.Name),
                f is DirectoryInfo,
                f is FileInfo file ? file.Length : 0,
                f.LastWriteTimeUtc))
            .ToList();
        return Task.FromResult(entries);
    }

    public Task DeleteAsync(string remotePath, bool recursive, CancellationToken cancellationToken = default)
    {
        var target = Native(remotePath);
        // Directories are checked before files; with recursive false a non-empty directory makes
        // Directory.Delete throw, and a path that does not exist is silently ignored.
        if (Directory.Exists(target))
        {
            Directory.Delete(target, recursive);
        }
        else if (File.Exists(target))
        {
            File.Delete(target);
        }

        return Task.CompletedTask;
    }

    private static string Native(string remotePath)
    {
        // Relative paths resolve against the current working directory of this process.
        return Path.GetFullPath(remotePath);
    }

    public ValueTask DisposeAsync()
    {
        // Only clears the flag; no process or handle is held between calls.
        IsConnected = false;
        return ValueTask.CompletedTask;
    }
}
