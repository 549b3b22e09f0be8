/*
 * Runs shell commands and transfers files on a remote host over one SSH connection and one SFTP
 * connection, both opened by ConnectAsync from the same connection settings and host-key check.
 * Every public operation calls EnsureConnected first, so ConnectAsync must have succeeded before
 * anything else is used. RunAsync has the platform wrap the script, moves it into an uploaded
 * staging file when the command line is too long, and then hands it to ExecuteAsync, where two
 * pumps stream stdout and stderr to the caller line by line. File operations turn native paths
 * into SFTP paths with SftpPath and run the blocking SFTP calls on the thread pool. DisposeAsync
 * closes both clients and clears them, so a later ConnectAsync can build new ones.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>
/// Shell channel backed by Renci.SshNet. One instance = one SshClient + one SftpClient.
/// </summary>
public class SshShellChannel : IShellChannel
{
    private readonly ServerEntry _server;
    private readonly IPlatform _platform;
    private readonly KnownHostsStore _knownHosts;
    private readonly DeployOptions _options;
    private readonly ILogger _logger;

    /// <summary>
    /// Both are null until ConnectAsync runs and again after DisposeAsync; IsConnected needs both
    /// to report a live link.
    /// </summary>
    private SshClient _ssh;
    private SftpClient _sftp;

    public SshShellChannel(ServerEntry server, IPlatform platform, KnownHostsStore knownHosts,
        DeployOptions options, ILogger logger)
    {
        _server = server;
        _platform = platform;
        _knownHosts = knownHosts;
        _options = options;
        _logger = logger;
    }

    public ChannelKind Kind => ChannelKind.Ssh;
    public OsFamily OsFamily => _server.Os;
    public string DisplayName => $"{_server.UserName}@{_server.Host}:{_server.Port}";

    public bool IsConnected => _ssh is { IsConnected: true } && _sftp is { IsConnected: true };

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A second call on a live channel does nothing, but if either link has dropped, both
        // clients are rebuilt.
        if (IsConnected)
        {
            return;
        }

        var info = BuildConnectionInfo();
        try
        {
            // Clients left from a dropped link or a failed connect are closed before new ones
            // take their place.
            await DisposeAsync();
            _ssh = new SshClient(info);
            _ssh.HostKeyReceived += OnHostKeyReceived;
            await _ssh.ConnectAsync(cancellationToken);

            // The file transfer connection is a handshake of its own, so its host key is checked
            // against the same pin.
            _sftp = new SftpClient(info);
            _sftp.HostKeyReceived += OnHostKeyReceived;
            await _sftp.ConnectAsync(cancellationToken);
        }
        catch (ChannelHostKeyMismatchException)
        {
            // Rethrown unchanged so the general handler below does not wrap it in
            // ChannelConnectFailedException; the order of these catch clauses matters.
            throw;
        }
        catch (SshConnectionException ex) when (ex.Message.Contains("host key", StringComparison.OrdinalIgnoreCase))
        {
            // A connection failure whose message mentions a host key is reported as a mismatch for
            // this host, chosen only by the message text.
            throw new ChannelHostKeyMismatchException(_server.Host);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "SSH connect to {Host} failed", _server.Host);
            // Cancellation passes through unwrapped; any other failure is logged and rethrown with
            // the host name and the original message.
            throw new ChannelConnectFailedException(_server.Host, ex.Message);
        }
    }

    private void OnHostKeyReceived(object sender, HostKeyEventArgs e)
    {
        // The host, port and SHA-256 fingerprint go to the known-hosts store, and its answer
        // decides whether the handshake may continue. The SSH and SFTP handshakes both call this
        // handler.
        e.CanTrust = _knownHosts.CheckAndRemember(_server.Host, _server.Port, e.FingerPrintSHA256);
        if (!e.CanTrust)
        {
            _logger.LogWarning("Host key mismatch for {Host}", _server.Host);
        }
    }

    private ConnectionInfo BuildConnectionInfo()
    {
        var methods = new List<AuthenticationMethod>();
        // Key authentication needs the PrivateKey kind and a non-blank path. Anything else,
        // including PrivateKey with an empty path, falls back to a password, and a null password
        // is sent as an empty string.
        if (_server.Auth == AuthKind.PrivateKey && !string.IsNullOrWhiteSpace(_server.PrivateKeyPath))
        {
            // A null or empty passphrase opens the key file without one.
            PrivateKeyFile keyFile = string.IsNullOrEmpty(_server.PrivateKeyPassphrase)
                ? new PrivateKeyFile(_server.PrivateKeyPath)
                : new PrivateKeyFile(_server.PrivateKeyPath, _server.PrivateKeyPassphrase);
            methods.Add(new PrivateKeyAuthenticationMethod(_server.UserName, keyFile));
        }
        else
        {
            methods.Add(new PasswordAuthenticationMethod(_server.UserName, _server.Password ?? string.Empty));
        }

        // The connect timeout is the option value in seconds, so 20 gives a 20-second limit; UTF-8
        // is used for text on the link.
        return new ConnectionInfo(_server.Host, _server.Port, _server.UserName, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(_options.SshConnectTimeoutSeconds),
            Encoding = Encoding.UTF8,
        };
    }

    public async Task<ShellResult> RunAsync(ShellRequest request,
        IProgress<CommandOutput> progress = null, CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        // Wrapping comes first so that the length check below measures the command line that would
        // really be sent.
        var script = _platform.WrapScript(request.Script, request.UseElevation);
        var invocation = _platform.BuildInvocation(script, request.UseElevation);

        // If the inline form is too long, park the script on the remote host in the staging
        // area and run it from there.
        string tempScriptPath = null;
        // For example, with a limit of 8000 and a 9000-character command line, the script goes to
        // a file named run- plus 32 hex digits and the platform's script extension, inside the
        // staging directory under DeployRoot.
        if (invocation.CommandLine.Length > _platform.MaxInlineCommandLength)
        {
            tempScriptPath = _platform.Join(_server.DeployRoot, DeployConsts.StagingDirName, $"run-{Guid.NewGuid():N}{_platform.ScriptFileExtension}");
            // The staging directory is created first, without elevation, so that the upload has a
            // place to land.
            await RunSimpleAsync(_platform.WrapScript(_platform.MkdirScript(_platform.Join(_server.DeployRoot, DeployConsts.StagingDirName)), false), cancellationToken);

            // Windows scripts get a UTF-8 byte order mark here; UploadTextAsync encodes without
            // one of its own, so the file ends up with exactly one.
            var content = _platform.Family == OsFamily.Windows ? "\uFEFF" + script : script;
            await UploadTextAsync(content, tempScriptPath, cancellationToken);
            // The request's elevation flag carries over to the file invocation.
            invocation = _platform.BuildFileInvocation(tempScriptPath, request.UseElevation);
        }

        try
        {
            return await ExecuteAsync(invocation.CommandLine, request, progress, cancellationToken);
        }
        finally
        {
            // The staging file is removed whether the command succeeded, failed or timed out, and
            // errors from the delete are ignored so they cannot replace the command's result or
            // exception.
            if (tempScriptPath != null)
            {
                try
                {
                    _sftp.DeleteFile(SftpPath(tempScriptPath));
                }
                catch
                {
                }
            }
        }
    }

    // Internal helper for fixed, trusted commands (mkdir, recursive delete). Kept off the
    // public path so callers always go through RunAsync.
    private async Task RunSimpleAsync(string wrappedScript, CancellationToken cancellationToken)
    {
        var invocation = _platform.BuildInvocation(wrappedScript, false);
        // These internal runs have a fixed 30-second timeout whatever the options say, and their
        // result and exit code are not looked at.
        await ExecuteAsync(invocation.CommandLine, new ShellRequest(wrappedScript, TimeSpan.FromSeconds(30)), null, cancellationToken);
    }

    private async Task<ShellResult> ExecuteAsync(string commandLine, ShellRequest request,
        IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // A request without its own timeout uses CommandTimeoutSeconds from the options.
        var timeout = request.Timeout ?? TimeSpan.FromSeconds(_options.CommandTimeoutSeconds);
        var stopwatch = Stopwatch.StartNew();

        var command = _ssh.CreateCommand(commandLine, Encoding.UTF8);
        try
        {
            // When this timeout elapses the library throws SshOperationTimeoutException, which is
            // translated below.
            command.CommandTimeout = timeout;

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            // Execution starts before the pumps because each pump watches this task to know when
            // to stop polling its stream.
            var execution = command.ExecuteAsync(cancellationToken);
            var pumpOut = PumpAsync(command.OutputStream, execution, line => {
                stdout.AppendLine(line);
                // Exceptions from the progress consumer are ignored so that a throwing observer
                // cannot stop the pump or lose buffered output.
                try { progress?.Report(CommandOutput.Stdout(line, request.CommandName)); } catch { }
            });
            var pumpErr = PumpAsync(command.ExtendedOutputStream, execution, line => {
                stderr.AppendLine(line);
                try { progress?.Report(CommandOutput.Stderr(line, request.CommandName)); } catch { }
            });

            try
            {
                await execution;
            }
            catch (SshOperationTimeoutException)
            {
                // The reported seconds are truncated, so a 90.5-second timeout is reported as 90.
                throw new ChannelCommandTimeoutException((int)timeout.TotalSeconds);
            }
            finally
            {
                // Both pumps are awaited on success and on failure, so neither one is still
                // reading when the command is disposed.
                await Task.WhenAll(pumpOut, pumpErr);
            }

            return new ShellResult(
                command.ExitStatus ?? -1,
                stdout.ToString(),
                stderr.ToString(),
                stopwatch.Elapsed);
        }
        finally
        {
            command?.Dispose();
        }

    }

    /// <summary>
    /// Poll the output stream and emit complete lines as soon as they arrive.
    /// </summary>
    private static async Task PumpAsync(Stream stream, Task execution, Action<string> onLine)
    {
        var byteBuffer = new byte[8192];
        var pending = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();

        while (true)
        {
            // Completion is sampled before reading, so output that arrived just before the command
            // ended is still read on this pass. The loop ends only after a pass that saw the
            // command finished and found nothing to read.
            var finished = execution.IsCompleted;

            var read = false;
            // The loop treats Length as the number of bytes currently available and never asks for
            // more than that or 8192 bytes, so a read does not wait for data that has not arrived.
            while (stream.CanRead && stream.Length > 0)
            {
                var bytesRead = stream.Read(byteBuffer, 0, (int)Math.Min(byteBuffer.Length, stream.Length));
                if (bytesRead <= 0)
                {
                    break;
                }

                // The decoder keeps its state between reads, so a multi-byte UTF-8 character split
                // across two reads is completed on the next call instead of becoming garbage.
                var charBuffer = new char[decoder.GetCharCount(byteBuffer, 0, bytesRead)];
                var charsDecoded = decoder.GetChars(byteBuffer, 0, bytesRead, charBuffer, 0);
                pending.Append(charBuffer, 0, charsDecoded);
                read = true;
            }

            EmitLines(pending, onLine, false);

            // The final flush also emits a last line that has no trailing newline.
            if (finished && !read)
            {
                EmitLines(pending, onLine, true);
                return;
            }

            if (!read)
            {
                // An empty pass waits 50 ms before polling again; after a pass that read data, the
                // loop goes round at once.
                await Task.Delay(50);
            }
        }
    }

    private static void EmitLines(StringBuilder pending, Action<string> onLine, bool flush)
    {
        while (true)
        {
            // Each complete line up to a newline is emitted and removed, and a trailing partial
            // line waits for more data. For example, pending "a\r\nb" emits "a" and keeps "b".
            var raw = pending.ToString();
            var newline = raw.IndexOf('\n');
            if (newline < 0)
            {
                // On flush, a leftover fragment is emitted only if it holds something other than
                // whitespace; a whitespace-only tail is never emitted.
                if (flush && raw.Trim().Length > 0)
                {
                    onLine(CleanLine(raw));
                    pending.Clear();
                }
                return;
            }

            onLine(CleanLine(raw[..newline]));
            pending.Remove(0, newline + 1);
        }
    }

    private static string CleanLine(string line)
    {
        // Removes trailing carriage returns left by CRLF endings and any NUL characters, so "ok\r"
        // becomes "ok".
        return line.TrimEnd('\r').Replace("\0", string.Empty);
    }

    // -------- file transfer --------

    public Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return Task.Run(async () =>
        {
            // Progress is reported as bytes uploaded out of the local file's size.
            var total = new FileInfo(localPath).Length;
            using var localStream = File.OpenRead(localPath);
            // The library watches the token and stops a transfer already in progress with an
            // OperationCanceledException; progress is reported from the thread pool.
            await _sftp.UploadFileAsync(localStream, SftpPath(remotePath), canOverride: true,
                new Progress<UploadFileProgressReport>(r => SafeReport(progress, new TransferProgress((long)r.TotalBytesUploaded, total))),
                cancellationToken);
        }, cancellationToken);
    }

    public Task UploadTextAsync(string content, string remotePath, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return Task.Run(() =>
        {
            // The text is encoded as UTF-8 without a byte order mark, and an existing remote file
            // is overwritten.
            using var localStream = new MemoryStream(new UTF8Encoding(false).GetBytes(content));
            _sftp.UploadFile(localStream, SftpPath(remotePath), canOverride: true);
        }, cancellationToken);
    }

    public Task AppendTextAsync(string content, string remotePath, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return Task.Run(() =>
        {
            // Appends as UTF-8 without a byte order mark.
            _sftp.AppendAllText(SftpPath(remotePath), content, new UTF8Encoding(false));
        }, cancellationToken);
    }

    public Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return Task.Run(async () =>
        {
            // The local parent directory is created first; File.Create then replaces any existing
            // local file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath)));
            var attributes = _sftp.GetAttributes(SftpPath(remotePath));
            // The remote size is read before the download starts and serves as the progress total.
            var total = attributes.Size;

            using var localStream = File.Create(localPath);
            await _sftp.DownloadFileAsync(SftpPath(remotePath), localStream,
                new Progress<DownloadFileProgressReport>(r => SafeReport(progress, new TransferProgress((long)r.TotalBytesDownloaded, total))),
                cancellationToken);
        }, cancellationToken);
    }

    public Task<string> ReadTextAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return Task.Run(() => _sftp.ReadAllText(SftpPath(remotePath), Encoding.UTF8), cancellationToken);
    }

    public Task<bool> ExistsAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return Task.Run(() => _sftp.Exists(SftpPath(remotePath)), cancellationToken);
    }

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string remoteDirectory, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return Task.Run<IReadOnlyList<RemoteEntry>>(() =>
        {
            var sftpPath = SftpPath(remoteDirectory);
            // A directory that does not exist yields an empty list, not an error.
            if (!_sftp.Exists(sftpPath))
            {
                return Array.Empty<RemoteEntry>();
            }

            return _sftp.ListDirectory(sftpPath)
                .Where(f => f.Name != "." && f.Name != "..")
                .Select(f => new RemoteEntry(
                    f.Name,
                    _platform.Join(remoteDirectory, f.Name),
                    f.IsDirectory,
                    f.Length,
                    new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero)))
                .ToList();
        }, cancellationToken);
    }

    public async Task DeleteAsync(string remotePath, bool recursive, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        if (recursive)
        {
            // A recursive delete runs the platform's removal script over SSH instead of going
            // through SFTP.
            await RunSimpleAsync(_platform.WrapScript(_platform.RemoveDirectoryScript(remotePath), false), cancellationToken);
            return;
        }

        await Task.Run(() =>
        {
            var sftpPath = SftpPath(remotePath);
            // A non-recursive delete of a missing path does nothing.
            if (_sftp.Exists(sftpPath))
            {
                _sftp.Delete(sftpPath);
            }
        }, cancellationToken);
    }

    private void SafeReport(IProgress<TransferProgress> progress, TransferProgress value)
    {
        try
        {
            progress?.Report(value);
        }
        catch (Exception ex)
        {
            // A throwing progress consumer is logged at debug level and otherwise ignored, so the
            // transfer goes on.
            _logger.LogDebug(ex, "Transfer progress consumer threw");
        }
    }

    /// <summary>
    /// Convert a native path into the one SFTP expects. On Windows hosts this inserts the leading
    /// slash (/c:/...); on POSIX hosts paths are already forward-slashed and need nothing.
    /// </summary>
    private string SftpPath(string remotePath)
    {
        // Backslashes are turned into forward slashes for every OS family. On a Windows host,
        // C:\deploy\app becomes /C:/deploy/app, while on a POSIX host /opt/app is left as it is.
        var normalized = remotePath.Replace('\\', '/');
        if (_server.Os == OsFamily.Windows && normalized.Length >= 2 && char.IsLetter(normalized[0]) && normalized[1] == ':')
        {
            return "/" + normalized;
        }
        return normalized;
    }

    private void EnsureConnected()
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException($"Channel is not connected: {DisplayName}");
        }
    }

    public ValueTask DisposeAsync()
    {
        // Each client is disposed inside its own guard, so a failure in one still lets the other
        // close. The fields are then cleared, so IsConnected reports false and ConnectAsync can
        // start fresh.
        try { _sftp?.Dispose(); } catch { }
        try { _ssh?.Dispose(); } catch { }
        _sftp = null;
        _ssh = null;
        return ValueTask.CompletedTask;
    }
}
