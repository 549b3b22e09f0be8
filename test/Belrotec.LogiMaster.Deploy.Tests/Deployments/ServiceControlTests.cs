/*
 * Deploys the test app, then drives the Services tab operations against it. Status reports the
 * running service with its service name, the deployed stamp and a Deployed record; stop takes the
 * health endpoint down, and start and restart bring it back. Each control call is written to
 * history and read back newest first, and the log tail holds both journal lines and the app's own
 * startup output.
 */
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.Versions;

namespace Belrotec.LogiMaster.Deploy.Tests.Deployments;

/// <summary>The Services tab on a deployed component: status, stop, start, restart and the log tail.</summary>
public class ServiceControlTests() : DeployScenarioBase("svc")
{
    [Fact]
    public async Task Stops_starts_and_restarts_the_service_and_tails_its_log()
    {
        var stamp = await DeployOkAsync(new DateTime(2024, 3, 15, 10, 20, 30));
        var services = Get<IServiceControlAppService>();

        var status = Assert.Single(await services.GetStatusAsync(Project.Id, ServerId));
        // The service name is the lower-cased project code joined to the component name with a
        // hyphen.
        Assert.Equal((ServiceState.Running, $"{Code.ToLowerInvariant()}-api", stamp, DeployStatus.Deployed),
            (status.State, status.ServiceName, status.CurrentStamp, status.CurrentStatus));

        Assert.Equal(ServiceState.Stopped, (await services.ControlAsync(Project.Id, ServerId, Api.Id, ServiceOperation.Stop)).State);
        // Null means the health endpoint no longer answers.
        Assert.Null(await HealthAsync());
        Assert.Equal(ServiceState.Running, (await services.ControlAsync(Project.Id, ServerId, Api.Id, ServiceOperation.Start)).State);
        Assert.Equal(ServiceState.Running, (await services.ControlAsync(Project.Id, ServerId, Api.Id, ServiceOperation.Restart)).State);
        // The test waits here rather than asking once, since the restarted app may not be
        // listening yet.
        Assert.Equal("ok", await WaitForHealthAsync());

        // Only the newest three entries are read, which are the three control calls; the deploy
        // entry comes before them.
        var history = await Get<IVersionAppService>().GetHistoryAsync(Project.Id, ServerId, 3);
        Assert.Equal(["restart", "start", "stop"], history.Select(h => h.Operation));
        Assert.All(history, h => Assert.Equal("api", h.Component));

        var tail = await services.TailLogAsync(Project.Id, ServerId, Api.Id, 50);
        Assert.Contains($"{status.ServiceName}[", tail); // the journal's lines
        Assert.Contains($"Now listening on: http://127.0.0.1:{Port}", tail);
    }
}
