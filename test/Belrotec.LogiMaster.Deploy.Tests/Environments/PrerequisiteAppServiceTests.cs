/*
 * Drives the prerequisite install wizard end to end on this host. A loopback HttpListener serves a
 * saved Redis image archive, a catalog override file lists it as the only package, and a local
 * server is saved with a Redis port and password that should become the plan's defaults. The test
 * installs with edited options and checks the download, the saved container name and an
 * authenticated service check. It then reruns against the existing container and checks that an
 * unknown catalog id is rejected.
 */
using System.Net;
using Belrotec.LogiMaster.Deploy.Environments;
using Belrotec.LogiMaster.Deploy.Prerequisites;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Tests.Support;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests.Environments;

/// <summary>The install wizard through IPrerequisiteAppService: plan, then install on this host.</summary>
public class PrerequisiteAppServiceTests : DeployTestBase
{
    /// <summary>
    /// Must match the id written into the catalog override and the one passed to InstallAsync.
    /// </summary>
    private const string CatalogId = "redis-image-7.4.1-linux-x64";

    [Fact]
    public async Task Installs_the_redis_container_from_a_catalog_package_served_on_loopback()
    {
        // The package: a `docker save`-style archive of the image redis:7.4.1, served over HTTP on loopback.
        var image = LoopbackServers.WriteImage(Path.Combine(Paths.BaseDirectory, "redis-7.4.1.tar"), "redis:7.4.1");

        var httpPort = TestEnvironment.FreePort();
        using var http = new HttpListener { Prefixes = { $"http://127.0.0.1:{httpPort}/" } };
        http.Start();
        // Serves exactly one request and returns its path, so the test can check which URL the
        // install fetched.
        var served = Task.Run(async () =>
        {
            var request = await http.GetContextAsync();
            await request.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(image));
            request.Response.Close();
            return request.Request.Url!.AbsolutePath;
        });
        Directory.CreateDirectory(Paths.DataDirectory);
        // The override names the free HTTP port in the package URL, and the plan then holds this
        // single Redis package.
        await File.WriteAllTextAsync(Paths.PackageCatalogOverrideFile, $$"""
            [{"id": "{{CatalogId}}", "prerequisite": "Redis", "os": "Linux", "version": "7.4.1", "fileName": "redis-7.4.1.tar",
              "url": "http://127.0.0.1:{{httpPort}}/packages/redis-7.4.1.tar", "installKind": "DockerImage", "args": ["redis:7.4.1"]}]
            """);

        var projects = Get<IProjectAppService>();
        var project = await projects.CreateAsync(new CreateProjectInput { Code = "env-install", DisplayName = "Env" });
        // Gets a free port for Redis, so the container does not clash with anything else on this
        // host.
        var redisPort = TestEnvironment.FreePort();
        var input = EnvironmentAppServiceTests.LocalServer(Path.Combine(Paths.BaseDirectory, "srv"));
        input.Prerequisites = [new() { Kind = Prerequisite.Redis, Port = redisPort, Password = "cache secret" }];
        var serverId = (await projects.SaveServerAsync(project.Id, input)).Servers.Single().Id;
        var prerequisites = Get<IPrerequisiteAppService>();

        var plan = await prerequisites.GetInstallPlanAsync(project.Id, serverId, Prerequisite.Redis);

        var package = Assert.Single(plan.Packages);
        // IsLocallyAvailable is false because nothing has been downloaded yet; after the install
        // the file is found in the packages directory.
        Assert.Equal((CatalogId, $"http://127.0.0.1:{httpPort}/packages/redis-7.4.1.tar", false), (package.Id, package.Url, package.IsLocallyAvailable));
        var options = plan.Options.ToDictionary(o => o.Key, o => o.DefaultValue ?? "");
        Assert.Equal(redisPort.ToString(), options["Port"]);
        // The container name and firewall flag fall back to built-in defaults, since the saved
        // entry has neither.
        Assert.Equal(("cache secret", "logimaster-redis", "true"), (options["Password"], options["ContainerName"], options["OpenFirewall"]));

        // Its own container name and data folder; no firewall on this host.
        const string container = "lm-env-install-redis";
        options["ContainerName"] = container;
        options["DataDir"] = Path.Combine(Paths.BaseDirectory, "redis-data");
        options["OpenFirewall"] = "false";
        try
        {
            // A successful result carries the probe status and the image tag as its version.
            var result = await prerequisites.InstallAsync(project.Id, serverId,
                new InstallInput { Prerequisite = Prerequisite.Redis, CatalogId = CatalogId, Options = options });

            Assert.True(result.IsSuccess, $"{result.FailedStep}: {result.Error}");
            Assert.Equal((ProbeStatus.Installed, "redis:7.4.1"), (result.Status, result.Version));
            Assert.Equal("/packages/redis-7.4.1.tar", await served);
            Assert.True(File.Exists(Path.Combine(Paths.PackagesDirectory, "redis-7.4.1.tar")));
            // The container name given in the options is saved back onto the server entry.
            Assert.Equal(container, (await projects.GetAsync(project.Id)).Servers.Single().Containers[Prerequisite.Redis]);
            // Authenticating with the saved password on the free port proves that the container
            // runs as configured.
            var check = await Get<IEnvironmentAppService>().CheckServiceAsync(project.Id, input,
                new ServerPrerequisiteDto { Kind = Prerequisite.Redis, Port = redisPort, Password = "cache secret" });
            Assert.True(check.IsAuthenticated, check.Detail);

            // A rerun with the container present (and another listed after it) only starts it again.
            TestEnvironment.Run("docker", ["create", "--name", container + "-other", "redis:7.4.1", "true"]);
            var rerun = await prerequisites.InstallAsync(project.Id, serverId,
                new InstallInput { Prerequisite = Prerequisite.Redis, CatalogId = CatalogId, Options = options });
            Assert.True(rerun.IsSuccess, $"{rerun.FailedStep}: {rerun.Error}");
            // The run log shows that the existing container was started, not recreated.
            Assert.Contains("container existed, started", await File.ReadAllTextAsync(rerun.RunLogFile!));
        }
        finally
        {
            // check: false lets cleanup pass when a container was never created.
            TestEnvironment.Run("docker", ["rm", "-f", container, container + "-other"], check: false);
        }

        // Outside the try, a catalog id that is not in the catalog fails with the EntryNotFound
        // business error.
        var unknown = await Assert.ThrowsAnyAsync<BusinessException>(() => prerequisites.InstallAsync(project.Id, serverId,
            new InstallInput { Prerequisite = Prerequisite.Redis, CatalogId = "no-such-package" }));
        Assert.Equal(DeployErrorCodes.PackageCatalog.EntryNotFound, unknown.Code);
    }
}
