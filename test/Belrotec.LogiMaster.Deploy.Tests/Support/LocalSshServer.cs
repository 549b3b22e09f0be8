using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Tests.Support;

/// <summary>
/// A real OpenSSH server (Debian's openssh-server, installed by <c>.ci/run</c>) started as a plain
/// process on 127.0.0.1 at a free port, with its own host key, config and client key pair in a
/// temporary folder. It accepts the key in <see cref="PrivateKeyPath"/> for <see cref="UserName"/>
/// (the user the tests run as); password logins are allowed too, so a wrong password is refused by
/// the server itself. Commands run over it get PATH <c>&lt;repo&gt;/stubs/bin</c> first, ahead of the
/// system folders (bash still reads the user's ~/.bashrc for SSH commands, which may prepend more).
/// Use it with <c>[Collection(LocalSshServer.Collection)]</c> and take it in the test class's
/// constructor; one server serves the whole collection and is stopped by its own pid at the end.
/// </summary>
public sealed class LocalSshServer : IDisposable
{
    /// <summary>Name of the xunit collection that shares this server.</summary>
    public const string Collection = "Local SSH server";

    private readonly Process _sshd;

    public LocalSshServer()
    {
        Folder = Directory.CreateTempSubdirectory("logimaster-sshd-").FullName;
        UserName = Environment.UserName;
        PrivateKeyPath = Path.Combine(Folder, "id_ed25519");
        var hostKey = Path.Combine(Folder, "ssh_host_ed25519_key");
        TestEnvironment.Run("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-f", hostKey]);
        TestEnvironment.Run("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-f", PrivateKeyPath]);
        File.Copy(PrivateKeyPath + ".pub", Path.Combine(Folder, "authorized_keys"));
        // "256 SHA256:<base64> comment (ED25519)": the same form SSH.NET reports as FingerPrintSHA256.
        HostKeyFingerprint = TestEnvironment.Run("ssh-keygen", ["-l", "-E", "sha256", "-f", hostKey + ".pub"]).Split(' ')[1]["SHA256:".Length..];

        Port = TestEnvironment.FreePort();

        var stubs = Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "bin");
        var config = Path.Combine(Folder, "sshd_config");
        File.WriteAllLines(config, new[]
        {
            $"ListenAddress 127.0.0.1", $"Port {Port}", $"HostKey {hostKey}", "PidFile none",
            $"AuthorizedKeysFile {Path.Combine(Folder, "authorized_keys")}", "StrictModes no", "UsePAM no",
            "PubkeyAuthentication yes", "PasswordAuthentication yes", "KbdInteractiveAuthentication no", "PermitRootLogin yes",
            "Subsystem sftp /usr/lib/openssh/sftp-server",
            $"SetEnv PATH={stubs}:/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin"
                + $" SYSTEMCTL_STATE_DIR={Environment.GetEnvironmentVariable("SYSTEMCTL_STATE_DIR")}"
                + $" DOCKER_STANDIN_STATE={Environment.GetEnvironmentVariable("DOCKER_STANDIN_STATE")}",
        });
        if (Environment.UserName == "root")
        {
            Directory.CreateDirectory("/run/sshd"); // privilege separation directory
        }

        // sshd must be started by its absolute path; -D keeps it in the foreground so its pid is ours.
        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", new[] { "-D", "-f", config, "-E", Path.Combine(Folder, "sshd.log") }))!;
        for (var waited = 0; ; waited += 100)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, Port);
                break;
            }
            catch (SocketException) when (waited < 10_000 && !_sshd.HasExited)
            {
                Thread.Sleep(100);
            }
            catch (SocketException e)
            {
                throw new InvalidOperationException("sshd did not start: " + File.ReadAllText(Path.Combine(Folder, "sshd.log")), e);
            }
        }
    }

    /// <summary>The temporary folder holding the server's key, config, log and the client key pair.</summary>
    public string Folder { get; }

    public int Port { get; }

    /// <summary>The user the tests run as; the server accepts <see cref="PrivateKeyPath"/> for it.</summary>
    public string UserName { get; }

    /// <summary>Unencrypted OpenSSH private key authorized for <see cref="UserName"/>.</summary>
    public string PrivateKeyPath { get; }

    /// <summary>SHA-256 fingerprint of the host key, unpadded base64 as SSH.NET reports it (no "SHA256:").</summary>
    public string HostKeyFingerprint { get; }

    /// <summary>
    /// A server entry for this sshd: Channel Ssh, Os Linux, Host 127.0.0.1, <see cref="Port"/>,
    /// <see cref="UserName"/>, Auth PrivateKey with <see cref="PrivateKeyPath"/>, UseSudo false and
    /// DeployRoot a new empty temporary folder (fresh on each call, so tests don't share files).
    /// </summary>
    public ServerEntry CreateServer() => new()
    {
        Name = "local-sshd",
        Channel = ChannelKind.Ssh,
        Os = OsFamily.Linux,
        Host = "127.0.0.1",
        Port = Port,
        UserName = UserName,
        Auth = AuthKind.PrivateKey,
        PrivateKeyPath = PrivateKeyPath,
        UseSudo = false,
        DeployRoot = Directory.CreateDirectory(Path.Combine(Folder, "deploy-" + Guid.NewGuid().ToString("N")[..8])).FullName,
    };

    public void Dispose()
    {
        try
        {
            _sshd.Kill(entireProcessTree: true);
            _sshd.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
            // Already exited.
        }

        _sshd.Dispose();
        try
        {
            Directory.Delete(Folder, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>Shares one <see cref="LocalSshServer"/> between all test classes of the collection.</summary>
[CollectionDefinition(LocalSshServer.Collection)]
public class LocalSshServerCollection : ICollectionFixture<LocalSshServer>
{
}
