using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.Tests.Environments;
using Belrotec.LogiMaster.Deploy.Tests.Support;

namespace Belrotec.LogiMaster.Deploy.Tests.Deployments;

/// <summary>
/// A server whose services run in Docker: the .NET runtime image loaded into the engine (a plain
/// image without entrypoint, so the container runs the <c>dotnet</c> command it is created with),
/// the package deployed into a container that answers and is controlled through the Services tab.
/// </summary>
public class DockerDeployTests() : DeployScenarioBase("dkr")
{
    protected override void ConfigureServer(SaveServerInput server)
    {
        server.ServiceHost = ServiceHostKind.Docker;
        server.Prerequisites.Add(new ServerPrerequisiteDto { Kind = Prerequisite.Docker });
        var image = LoopbackServers.WriteImage(Path.Combine(NewFolder(), "aspnet.tar"), "mcr.microsoft.com/dotnet/aspnet:10.0.0");
        TestEnvironment.Run("docker", ["load", "-i", image]);
    }

    [Fact]
    public async Task Deploys_into_a_container_that_answers_stops_and_starts()
    {
        var name = $"{Code.ToLowerInvariant()}-api";
        try
        {
            var stamp = await DeployOkAsync(new DateTime(2024, 3, 15, 10, 20, 30));
            Assert.Equal("ok", await HealthAsync());
            Assert.Equal("running|logimaster.deploy=1", TestEnvironment.Run("docker", ["inspect", "-f", "{{.State.Status}}|logimaster.deploy={{index .Config.Labels \"logimaster.deploy\"}}", name]).Trim());

            var services = Get<IServiceControlAppService>();
            var status = Assert.Single(await services.GetStatusAsync(Project.Id, ServerId));
            Assert.Equal((ServiceState.Running, name, stamp), (status.State, status.ServiceName, status.CurrentStamp));
            Assert.Equal(ServiceState.Stopped, (await services.ControlAsync(Project.Id, ServerId, Api.Id, ServiceOperation.Stop)).State);
            Assert.Null(await HealthAsync());
            Assert.Equal(ServiceState.Running, (await services.ControlAsync(Project.Id, ServerId, Api.Id, ServiceOperation.Start)).State);
        }
        finally
        {
            TestEnvironment.Run("docker", ["rm", "-f", name], check: false);
        }
    }
}
