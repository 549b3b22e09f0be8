/*
 * Drives the environment app service against this host. It runs a connection test over the shared
 * local SSH fixture and service checks against loopback PostgreSQL, MariaDB and a Redis started on
 * a free port. It also probes through the Local channel. The expected OS details come from
 * /etc/os-release, the runtime architecture and the machine name. The assertions expect those
 * services on their standard loopback ports, .NET 10 under /usr/share/dotnet and Docker 24.0.7.
 */
using System.Runtime.InteropServices;
using Belrotec.LogiMaster.Deploy.Environments;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Tests.Support;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests.Environments;

/// <summary>The server editor's connection test and service checks, and the probe, through IEnvironmentAppService.</summary>
[Collection(LocalSshServer.Collection)]
public class EnvironmentAppServiceTests(LocalSshServer sshd) : DeployTestBase
{
    [Fact]
    public async Task Tests_an_unsaved_server_over_ssh_and_a_wrong_password_fails_to_connect()
    {
        var project = await Get<IProjectAppService>().CreateAsync(new CreateProjectInput { Code = "env-ssh", DisplayName = "Env" });
        var server = sshd.CreateServer();
        // The input copies the fixture server's fields but has no Id, so the server being tested
        // has never been saved.
        var input = new SaveServerInput
        {
            Name = server.Name, Os = server.Os, Channel = server.Channel, Host = server.Host, Port = server.Port, UserName = server.UserName,
            Auth = server.Auth, PrivateKeyPath = server.PrivateKeyPath, DeployRoot = server.DeployRoot,
        };

        var os = await Get<IEnvironmentAppService>().TestConnectionAsync(project.Id, input);

        // Splitting on the first '=' keeps any '=' inside a value, and Trim drops the quotes
        // os-release may put around values.
        var release = File.ReadAllLines("/etc/os-release").Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1].Trim('"'));
        // Maps the .NET architecture to the uname-style name the service reports; only arm64 and
        // x86_64 hosts are expected.
        var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64";
        Assert.Equal(("Linux", release["PRETTY_NAME"], release["VERSION_ID"], arch, Environment.MachineName, sshd.UserName),
            (os.Family, os.Name, os.Version, os.Arch, os.Hostname, os.User));
        // Testing a connection must not save the server.
        Assert.Empty((await Get<IProjectAppService>().GetAsync(project.Id)).Servers);

        (input.Auth, input.Password) = (AuthKind.Password, "not the password");
        // ThrowsAnyAsync accepts subclasses of BusinessException, so only the error code pins down
        // the failure.
        var error = await Assert.ThrowsAnyAsync<BusinessException>(() => Get<IEnvironmentAppService>().TestConnectionAsync(project.Id, input));
        Assert.Equal(DeployErrorCodes.Channel.ConnectFailed, error.Code);
    }

    [Fact]
    public async Task Checks_postgresql_mariadb_and_redis_on_loopback_and_reports_the_reason_of_a_refused_login()
    {
        LoopbackServers.Postgres("DROP ROLE IF EXISTS lm_envcheck", "CREATE ROLE lm_envcheck LOGIN PASSWORD 'pg secret'");
        LoopbackServers.MariaDb("CREATE OR REPLACE USER 'lm_envcheck'@'%' IDENTIFIED BY 'my secret'");
        // A free port keeps the test Redis from clashing with one already running.
        var redisPort = TestEnvironment.FreePort();
        using var redis = LoopbackServers.StartRedis(redisPort, "redis secret");
        var project = await Get<IProjectAppService>().CreateAsync(new CreateProjectInput { Code = "env-check", DisplayName = "Env" });
        var server = LocalServer(Paths.BaseDirectory);
        var environment = Get<IEnvironmentAppService>();

        // Each case pairs a service with the refusal text its server returns for a bad password;
        // Redis has no user.
        var cases = new (Prerequisite Kind, int Port, string? User, string Password, string Refusal)[]
        {
            (Prerequisite.PostgreSql, 5432, "lm_envcheck", "pg secret", "password authentication failed for user \"lm_envcheck\""),
            (Prerequisite.MySql, 3306, "lm_envcheck", "my secret", "Access denied for user 'lm_envcheck'"),
            (Prerequisite.Redis, redisPort, null, "redis secret", "WRONGPASS"),
        };
        foreach (var (kind, port, user, password, refusal) in cases)
        {
            var prerequisite = new ServerPrerequisiteDto { Kind = kind, Host = "127.0.0.1", Port = port, User = user, Password = password };
            var ok = await environment.CheckServiceAsync(project.Id, server, prerequisite);
            // Both flags are checked in one tuple so the failure message can show Detail.
            Assert.True((true, true) == (ok.IsReachable, ok.IsAuthenticated), $"{kind}: {ok.Detail}");
            Assert.Equal("127.0.0.1:" + port, ok.Endpoint);
            // The version must begin with major.minor digits.
            Assert.Matches(@"^\d+\.\d+", ok.Version);

            prerequisite.Password = "wrong";
            var refused = await environment.CheckServiceAsync(project.Id, server, prerequisite);
            // A refused login still counts as reachable. IsAuthenticated is false rather than
            // null, and no version is read.
            Assert.Equal((true, (bool?)false, (string?)null), (refused.IsReachable, refused.IsAuthenticated, refused.Version));
            Assert.Contains(refusal, refused.Detail);
        }
    }

    [Fact]
    public async Task Probes_os_disk_and_each_configured_prerequisite_of_this_host()
    {
        var projects = Get<IProjectAppService>();
        var project = await projects.CreateAsync(new CreateProjectInput { Code = "env-probe", DisplayName = "Env" });
        var input = LocalServer(Path.Combine(Paths.BaseDirectory, "srv"));
        // The results must come back in this order. Redis gets a free port, so nothing listens on
        // it and it is reported missing.
        input.Prerequisites =
        [
            new() { Kind = Prerequisite.DotnetRuntime, InstallDir = "/usr/share/dotnet", Version = "10.0" },
            new() { Kind = Prerequisite.Docker },
            new() { Kind = Prerequisite.Redis, Port = TestEnvironment.FreePort() },
        ];
        var serverId = (await projects.SaveServerAsync(project.Id, input)).Servers.Single().Id;

        var matrix = await Get<IEnvironmentAppService>().ProbeAsync(project.Id, serverId, new ProbeInput());

        Assert.True(matrix.IsSuccess, matrix.Error);
        Assert.Equal(("Linux", Environment.MachineName), (matrix.Os.Family, matrix.Os.Hostname));
        Assert.True(matrix.DiskFreeBytes > 0);
        Assert.Equal([Prerequisite.DotnetRuntime, Prerequisite.Docker, Prerequisite.Redis], matrix.Results.Select(r => r.Prerequisite));
        var (dotnet, docker, redis) = (matrix.Results[0], matrix.Results[1], matrix.Results[2]);
        Assert.Equal((ProbeStatus.Installed, "/usr/share/dotnet/dotnet"), (dotnet.Status, dotnet.InstallPath));
        Assert.StartsWith("10.0.", dotnet.Version);
        Assert.Equal((ProbeStatus.Installed, "24.0.7"), (docker.Status, docker.Version));
        Assert.Equal(ProbeStatus.Missing, redis.Status);
        Assert.True(Directory.Exists(Path.Combine(input.DeployRoot, "env-probe", "backups")), "the probe lays out the deploy tree");

        // Without a version the server asks for the default 9.0, which this host lacks.
        input.Id = serverId;
        input.Prerequisites[0].Version = null;
        await projects.SaveServerAsync(project.Id, input);
        // Restricting Prerequisites to the runtime returns a single result.
        matrix = await Get<IEnvironmentAppService>().ProbeAsync(project.Id, serverId, new ProbeInput { Prerequisites = [Prerequisite.DotnetRuntime] });
        Assert.Equal(ProbeStatus.Missing, Assert.Single(matrix.Results).Status);
    }

    /// <summary>This host through the Local channel.</summary>
    internal static SaveServerInput LocalServer(string deployRoot) => new()
    {
        Name = "this host", Os = OsFamily.Linux, Channel = ChannelKind.Local, DeployRoot = deployRoot,
    };
}
