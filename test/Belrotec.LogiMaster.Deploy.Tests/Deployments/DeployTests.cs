/*
 * Runs real deployments of the test app to this machine through the scenario base and checks the
 * remote layout each one leaves: the version folder, the current link, pointer.json, the deploy
 * record, history.jsonl and a healthy service. The tests cover a full package, a package whose
 * only part matches no component, a single-file patch built on the current version, and a
 * two-component deploy where one health check fails and both components go back to the previous
 * build. AssertDeployedAsync gathers the checks every successful deploy must pass and returns the
 * deploy record for further checks.
 */
using System.Text.Json;
using Belrotec.LogiMaster.Deploy.Deployments;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.Tests.Support;
using Belrotec.LogiMaster.Deploy.Versions;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests.Deployments;

/// <summary>Full packages and patches deployed through IDeploymentAppService to this machine.</summary>
public class DeployTests() : DeployScenarioBase("dpl")
{
    [Fact]
    public async Task Deploys_a_full_package_and_the_service_answers()
    {
        // The date becomes the version stamp, 20240315-102030.
        var result = await DeployAsync(new DateTime(2024, 3, 15, 10, 20, 30));

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal("20240315-102030", result.Stamp);
        Assert.True(File.Exists(result.RunLogFile));
        await AssertDeployedAsync(result.Stamp);
        // history.jsonl sits in the project folder under the deploy root, one JSON object per
        // line; this run's line must carry the deploy operation, its stamp and a success result.
        var history = await File.ReadAllLinesAsync(Path.Combine(DeployRoot, Code, "history.jsonl"));
        Assert.Contains(history, l => l.Contains("\"operation\":\"deploy\"") && l.Contains(result.Stamp) && l.Contains("\"result\":\"success\""));
    }

    [Fact]
    public async Task Refuses_a_package_whose_part_maps_to_no_component()
    {
        // The package holds only a worker folder, which matches no project component, so the
        // deploy is refused before anything is written: the project folder under the deploy root
        // never appears.
        var error = await Assert.ThrowsAnyAsync<BusinessException>(() => DeployAsync(new DateTime(2024, 3, 15), "worker"));

        Assert.Equal(DeployErrorCodes.Package.NoComponentFound, error.Code);
        Assert.False(Directory.Exists(Path.Combine(DeployRoot, Code)));
    }

    [Fact]
    public async Task Applies_a_patch_into_a_new_version_and_restarts_the_service()
    {
        // A first full deploy gives the patch a base version to build on.
        var baseStamp = await DeployOkAsync(new DateTime(2024, 3, 15, 10, 20, 30));
        var patch = Path.Combine(NewFolder(), "web.config");
        await File.WriteAllTextAsync(patch, "<configuration><!-- patched --></configuration>");
        // The patch file's write time sets the new stamp: 2024-03-16 08:00:00 gives
        // 20240316-080000.
        File.SetLastWriteTime(patch, new DateTime(2024, 3, 16, 8, 0, 0));

        var result = await Get<IDeploymentAppService>().PatchAsync(Project.Id, ServerId, new PatchInput { Paths = [patch] });

        Assert.True(result.IsSuccess, $"{result.FailedStep}: {result.Error}");
        Assert.Equal("20240316-080000", result.Stamp);
        // The patched file appears only in the new version folder; the base version's copy stays
        // as it was.
        Assert.Contains("patched", await File.ReadAllTextAsync(Path.Combine(ApiRoot, "versions", result.Stamp, "web.config")));
        Assert.DoesNotContain("patched", await File.ReadAllTextAsync(Path.Combine(ApiRoot, "versions", baseStamp, "web.config")));
        var record = await AssertDeployedAsync(result.Stamp);
        // The patched version's record names the version it was built from.
        Assert.Equal(baseStamp, record.GetProperty("patch").GetProperty("baseStamp").GetString());
        // The app notes each start in Logs/ under the version it runs from (copied along from current).
        var starts = await File.ReadAllLinesAsync(Directory.GetFiles(Path.Combine(ApiRoot, "versions", result.Stamp, "Logs")).Single());
        // Two lines: the start logged under the base version, carried over, plus the start after
        // the patch.
        Assert.Equal(2, starts.Length);
    }

    [Fact]
    public async Task Rolls_every_service_back_to_the_previous_build_when_a_health_check_fails()
    {
        var projects = Get<IProjectAppService>();
        // The second component, web, gets its own free port and Order 30, so it comes after api at
        // Order 20.
        var webPort = TestEnvironment.FreePort();
        await projects.SaveComponentAsync(Project.Id, new SaveComponentInput
        {
            Name = "web", Kind = ComponentKind.BlazorServer, EntryDllPattern = TestAppPackage.EntryDll, Urls = $"http://127.0.0.1:{webPort}", HealthPath = "/health-status", Order = 30,
        });
        // Both components first deploy successfully, which gives the failing run a previous build
        // to return to.
        var previous = await DeployOkAsync(new DateTime(2024, 3, 15, 10, 20, 30), "api", "web");
        // A 5-second health timeout keeps the failing run short.
        await projects.UpdateAsync(Project.Id, new UpdateProjectInput
        {
            DisplayName = Code, Settings = new() { RetentionCount = 5, HealthTimeoutSeconds = 5, MigratorTimeoutMinutes = 30 },
        });
        // api now checks /nope, which the test app does not answer successfully, so the next
        // deploy fails at api's health check.
        await projects.SaveComponentAsync(Project.Id, new SaveComponentInput
        {
            Id = Api.Id, Name = "api", Kind = ComponentKind.HttpApiHost, Urls = $"http://127.0.0.1:{Port}", HealthPath = "/nope", Order = 20,
        });

        var result = await DeployAsync(new DateTime(2024, 3, 16, 8, 0, 0), "api", "web");

        // FailedStep names both the step and the component, here HealthCheck:api.
        Assert.Equal((false, "HealthCheck:api"), (result.IsSuccess, result.FailedStep));
        // Both services answer again, including web, whose own health check had not failed.
        Assert.Equal(("ok", "ok"), (await WaitForHealthAsync(), await WaitForHealthAsync(webPort)));
        // The previous build was started again: its Logs/ holds a second start.
        Assert.Equal(2, (await File.ReadAllLinesAsync(Directory.GetFiles(Path.Combine(ApiRoot, "versions", previous, "Logs")).Single())).Length);
        var statuses = await Get<IServiceControlAppService>().GetStatusAsync(Project.Id, ServerId);
        Assert.Equal(["api", "web"], statuses.Select(s => s.Name).Order());
        // Both components report Running on the previous stamp with a Deployed record.
        Assert.All(statuses, s => Assert.Equal((ServiceState.Running, previous, DeployStatus.Deployed), (s.State, s.CurrentStamp, s.CurrentStatus)));
        // The failed version folder is kept, and its record is marked Failed.
        using var failed = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(ApiRoot, "versions", result.Stamp!, "deploy.json")));
        Assert.Equal("Failed", failed.RootElement.GetProperty("status").GetString());
    }

    /// <summary>The version folder, current on it, pointer.json, a Deployed record and the running service.</summary>
    private async Task<JsonElement> AssertDeployedAsync(string stamp)
    {
        Assert.True(File.Exists(Path.Combine(ApiRoot, "versions", stamp, TestAppPackage.EntryDll)));
        // ResolveLinkTarget(true) follows the current link to its final target, which must be this
        // stamp's version folder.
        Assert.Equal(Path.Combine(ApiRoot, "versions", stamp), new DirectoryInfo(Path.Combine(ApiRoot, "current")).ResolveLinkTarget(true)!.FullName);
        using var pointer = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(ApiRoot, "pointer.json")));
        Assert.Equal(stamp, pointer.RootElement.GetProperty("current").GetString());
        var record = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(ApiRoot, "versions", stamp, "deploy.json"))).RootElement;
        Assert.Equal((stamp, "Deployed"), (record.GetProperty("stamp").GetString(), record.GetProperty("status").GetString()));
        Assert.Equal("ok", await HealthAsync());
        return record;
    }
}
