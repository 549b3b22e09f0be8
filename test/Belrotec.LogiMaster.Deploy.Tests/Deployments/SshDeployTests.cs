using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Tests.Support;

namespace Belrotec.LogiMaster.Deploy.Tests.Deployments;

/// <summary>A full package deployed over SSH to the local sshd.</summary>
[Collection(LocalSshServer.Collection)]
public class SshDeployTests(LocalSshServer sshd) : DeployScenarioBase("ssh")
{
    protected override void ConfigureServer(SaveServerInput server)
    {
        var ssh = sshd.CreateServer();
        (server.Channel, server.Host, server.Port, server.UserName, server.Auth, server.PrivateKeyPath) =
            (ssh.Channel, ssh.Host, ssh.Port, ssh.UserName, ssh.Auth, ssh.PrivateKeyPath);
    }

    [Fact]
    public async Task Deploys_a_full_package_over_ssh()
    {
        var stamp = await DeployOkAsync(new DateTime(2024, 3, 15, 10, 20, 30));

        Assert.True(File.Exists(Path.Combine(ApiRoot, "versions", stamp, TestAppPackage.EntryDll)));
        Assert.Contains(stamp, await File.ReadAllTextAsync(Path.Combine(ApiRoot, "pointer.json")));
        Assert.Equal("ok", await HealthAsync());
    }
}

/// <summary>
/// A full package deployed over SSH as the non-root user deployer with UseSudo on, into a DeployRoot
/// that only root may create. <c>.ci/run</c> sets up that user: password login, sudo without a
/// password, PATH and the stand-ins' state variables kept through sudo.
/// </summary>
[Collection(LocalSshServer.Collection)]
public class SudoSshDeployTests(LocalSshServer sshd) : DeployScenarioBase("sudo")
{
    protected override void ConfigureServer(SaveServerInput server)
    {
        (server.Channel, server.Host, server.Port, server.UserName, server.Auth, server.Password, server.UseSudo, server.DeployRoot) =
            (ChannelKind.Ssh, "127.0.0.1", sshd.Port, "deployer", AuthKind.Password, "deployer-test-password", true, "/srv/lm-" + Code);
    }

    [Fact]
    public async Task Deploys_over_ssh_as_a_non_root_user_with_sudo()
    {
        await DeployOkAsync(new DateTime(2024, 3, 15, 10, 20, 30));

        Assert.Equal("ok", await HealthAsync());
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        if (Directory.Exists(DeployRoot))
        {
            Directory.Delete(DeployRoot, true);
        }
    }
}
