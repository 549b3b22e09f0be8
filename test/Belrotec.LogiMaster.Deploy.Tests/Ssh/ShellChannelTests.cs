/*
 * Exercises channels built by the module's factory, both over a local sshd fixture and through the
 * Local channel. It covers exit codes and split streams, staged long scripts, timeouts, upload,
 * download, listing, and cancellation during transfers. It also checks host-key pinning in the
 * known-hosts file, refusal of a changed or unreadable pin, and connect failures for a wrong
 * password or a closed port. Servers come from the fixture, so both channel kinds run the same
 * steps.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Tests.Ssh;

/// <summary>The remote leg every job uses, over the local sshd and the Local channel of this host.</summary>
[Collection(LocalSshServer.Collection)]
public class ShellChannelTests(LocalSshServer sshd) : DeployTestBase
{
    [Theory]
    [InlineData(ChannelKind.Ssh)]
    [InlineData(ChannelKind.Local)]
    public async Task Channel_from_the_module_runs_commands_and_moves_and_lists_files(ChannelKind kind)
    {
        // A fresh folder per run inside the fixture folder keeps the two theory cases apart.
        var folder = NewFolder();
        var server = sshd.CreateServer();
        server.Channel = kind;
        await using var channel = await Get<IShellChannelFactory>().CreateAsync(server);
        await channel.ConnectAsync();

        // Exit code 3 comes back with stdout and stderr kept separate, each with its newline.
        var result = await channel.RunAsync(new ShellRequest("echo out; echo err >&2; exit 3"));
        Assert.Equal((3, "out\n", "err\n"), (result.ExitCode, result.Stdout, result.Stderr));
        // Past the inline limit the script runs from a staged file, which is removed afterwards.
        var staged = await channel.RunAsync(new ShellRequest("# " + new string('x', 70_000) + "\necho staged; false; echo not reached"));
        Assert.Equal((1, "staged\n", ""), (staged.ExitCode, staged.Stdout, staged.Stderr));
        // A one-second timeout on a five-second sleep must raise the channel's timeout exception.
        await Assert.ThrowsAsync<ChannelCommandTimeoutException>(() => channel.RunAsync(new ShellRequest("sleep 5", TimeSpan.FromSeconds(1))));

        var local = Path.Combine(folder, "a.txt");
        // The é takes two bytes in UTF-8, so five characters list as a size of 6.
        await File.WriteAllTextAsync(local, "héllo");
        var remote = server.DeployRoot + "/a.txt";
        await channel.UploadAsync(local, remote);
        // The back folder does not exist yet, so the download has to create it.
        await channel.DownloadAsync(remote, Path.Combine(folder, "back", "a.txt"));
        Assert.Equal("héllo", await File.ReadAllTextAsync(Path.Combine(folder, "back", "a.txt")));
        var entry = Assert.Single(await channel.ListAsync(server.DeployRoot), e => !e.IsDirectory);
        Assert.Equal(("a.txt", remote, 6L), (entry.Name, entry.FullPath, entry.Size));
        // Only the uploaded file remains under the deploy root, which shows that the staged script
        // was removed.
        Assert.Equal(new[] { remote }, Directory.GetFiles(server.DeployRoot, "*", SearchOption.AllDirectories));

        // Cancelling while a file is on its way stops the transfer with the cancellation, in both directions.
        var big = Path.Combine(folder, "big.bin");
        // A 32 MiB file of zeros; CancelOnReport cancels at the transfer's first progress report.
        await File.WriteAllBytesAsync(big, new byte[32 * 1024 * 1024]);
        using (var cancel = new CancellationTokenSource())
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => channel.UploadAsync(big, remote, new CancelOnReport(cancel), cancel.Token));
        }

        // A full upload without a token puts the big file in place so that the download can then
        // be cancelled.
        await channel.UploadAsync(big, remote);
        using (var cancel = new CancellationTokenSource())
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => channel.DownloadAsync(remote, Path.Combine(folder, "big.back"), new CancelOnReport(cancel), cancel.Token));
        }
    }

    [Fact]
    public async Task First_connection_pins_the_host_key_and_a_different_pin_is_refused()
    {
        // Pins are keyed by host and port.
        var key = $"127.0.0.1:{sshd.Port}";
        await using (var first = await Get<IShellChannelFactory>().CreateAsync(sshd.CreateServer()))
        {
            await first.ConnectAsync();
        }

        // The first connect accepted the unknown key and wrote its fingerprint into the
        // known-hosts JSON.
        Assert.Equal(sshd.HostKeyFingerprint, JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Paths.KnownHostsFile))![key]);

        // The store reads its file once per process: a new store sees the different pin.
        File.WriteAllText(Paths.KnownHostsFile, JsonSerializer.Serialize(new Dictionary<string, string> { [key] = "bm90IHRoaXMga2V5" }));
        // A factory built by hand around a new store reads the rewritten file.
        var factory = ActivatorUtilities.CreateInstance<ShellChannelFactory>(Services, new KnownHostsStore(Paths));
        await using var second = await factory.CreateAsync(sshd.CreateServer());
        await Assert.ThrowsAsync<ChannelHostKeyMismatchException>(() => second.ConnectAsync());
        // A refused key leaves the channel disconnected.
        Assert.False(second.IsConnected);

        // A pin file that cannot be read refuses the connection and stays as it is.
        File.WriteAllText(Paths.KnownHostsFile, "{ not json");
        factory = ActivatorUtilities.CreateInstance<ShellChannelFactory>(Services, new KnownHostsStore(Paths));
        await using var third = await factory.CreateAsync(sshd.CreateServer());
        await Assert.ThrowsAsync<ChannelConnectFailedException>(() => third.ConnectAsync());
        // The unreadable file is not replaced with a new pin.
        Assert.Equal("{ not json", File.ReadAllText(Paths.KnownHostsFile));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Wrong_password_or_refused_port_fails_to_connect(bool wrongPassword)
    {
        var server = sshd.CreateServer();
        if (wrongPassword)
        {
            (server.Auth, server.Password) = (AuthKind.Password, "wrong password");
        }
        else
        {
            // Nothing listens on a free port, so the connection is refused.
            server.Port = TestEnvironment.FreePort();
        }

        await using var channel = await Get<IShellChannelFactory>().CreateAsync(server);
        var error = await Assert.ThrowsAsync<ChannelConnectFailedException>(() => channel.ConnectAsync());
        // The failure names the target host in its Data dictionary.
        Assert.Equal("127.0.0.1", error.Data["Host"]);
    }

    /// <summary>Cancels the transfer at its first progress report.</summary>
    private sealed class CancelOnReport(CancellationTokenSource cancel) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) => cancel.Cancel();
    }

    /// <summary>A fresh folder inside the server's, removed with it.</summary>
    private string NewFolder() => Directory.CreateDirectory(Path.Combine(sshd.Folder, Guid.NewGuid().ToString("N"))).FullName;
}
