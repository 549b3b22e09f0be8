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
