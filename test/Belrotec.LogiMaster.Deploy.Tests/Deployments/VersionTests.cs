/*
 * Deploys the test app three times, one day apart, and checks the Versions tab. The list marks
 * current and previous, and history shows three successful deploys newest first. Cleanup with
 * KeepCount 1 removes only the oldest version folder and its stored package, and rollback to the
 * previous stamp repoints current and is logged. A second test checks that a DbMigrator component
 * is refused a rollback.
 */
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Versions;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests.Deployments;

/// <summary>The Versions tab after three deploys: the list and history, cleanup and rollback.</summary>
public class VersionTests() : DeployScenarioBase("ver")
{
    [Fact]
    public async Task Lists_cleans_up_and_rolls_back_versions()
    {
        // The stamps are 20240313-090000, 20240314-090000 and 20240315-090000, so stamp order
        // matches deploy order.
        var first = await DeployOkAsync(new DateTime(2024, 3, 13, 9, 0, 0));
        var second = await DeployOkAsync(new DateTime(2024, 3, 14, 9, 0, 0));
        var third = await DeployOkAsync(new DateTime(2024, 3, 15, 9, 0, 0));
        var versions = Get<IVersionAppService>();

        // Versions and history: newest first, current and previous marked.
        var api = Assert.Single(await versions.GetListAsync(Project.Id, ServerId));
        Assert.Equal([(third, true, false), (second, false, true), (first, false, false)],
            api.Versions.Select(v => (v.Stamp, v.IsCurrent, v.IsPrevious)));
        // Once a newer version is deployed, the older ones are marked Superseded.
        Assert.Equal([DeployStatus.Deployed, DeployStatus.Superseded, DeployStatus.Superseded], api.Versions.Select(v => v.Status));
        var history = await versions.GetHistoryAsync(Project.Id, ServerId);
        Assert.Equal([third, second, first], history.Select(h => h.Stamp));
        Assert.All(history, h => Assert.Equal(("deploy", "success"), (h.Operation, h.Result)));

        // Cleanup keeping one: the first version and its package go, current and previous stay.
        var cleanup = await versions.CleanupAsync(Project.Id, ServerId, new CleanupInput { KeepCount = 1 });
        // Deleted lists relative paths; the version folder and the stored package are told apart
        // by the packages/ prefix.
        Assert.True(cleanup.IsSuccess, $"{cleanup.FailedStep}: {cleanup.Error}");
        Assert.Contains(cleanup.Deleted, d => d.Contains(first) && !d.StartsWith("packages/"));
        Assert.Contains(cleanup.Deleted, d => d.StartsWith("packages/") && d.Contains(first));
        Assert.DoesNotContain(cleanup.Deleted, d => d.Contains(second) || d.Contains(third));
        Assert.Equal([third, second], Directory.GetDirectories(Path.Combine(ApiRoot, "versions")).Select(Path.GetFileName).OrderDescending());
        // Stored packages sit in the project folder under the deploy root, not under the
        // component.
        Assert.DoesNotContain(Directory.GetFiles(Path.Combine(DeployRoot, Code, "packages")), p => p.Contains(first));

        // Rollback to the previous version: current points at it and the service answers.
        var rollback = await versions.RollbackAsync(Project.Id, ServerId, new RollbackInput { ComponentId = Api.Id, TargetStamp = second });
        Assert.True(rollback.IsSuccess, $"{rollback.FailedStep}: {rollback.Error}");
        Assert.Equal(Path.Combine(ApiRoot, "versions", second), new DirectoryInfo(Path.Combine(ApiRoot, "current")).ResolveLinkTarget(true)!.FullName);
        api = Assert.Single(await versions.GetListAsync(Project.Id, ServerId));
        // After the rollback the marks swap: third becomes previous and second current; first
        // stays gone after the cleanup.
        Assert.Equal([(third, false, true), (second, true, false)], api.Versions.Select(v => (v.Stamp, v.IsCurrent, v.IsPrevious)));
        Assert.Equal("ok", await HealthAsync());
        // Asking for one entry returns only the newest event, the rollback.
        Assert.Equal(("rollback", second, "success"), (await versions.GetHistoryAsync(Project.Id, ServerId, 1)).Select(h => (h.Operation, h.Stamp, h.Result)).Single());
    }

    [Fact]
    public async Task Refuses_to_roll_back_a_migrator()
    {
        // No version with the requested stamp exists in this test, yet the error is
        // MigratorRollback, so the component's kind is checked first.
        var project = await Get<IProjectAppService>().SaveComponentAsync(Project.Id, new SaveComponentInput { Name = "migrator", Kind = ComponentKind.DbMigrator });

        var error = await Assert.ThrowsAnyAsync<BusinessException>(() => Get<IVersionAppService>().RollbackAsync(Project.Id, ServerId,
            new RollbackInput { ComponentId = project.Components.Single(c => c.Name == "migrator").Id, TargetStamp = "20240313-090000" }));

        Assert.Equal(DeployErrorCodes.Version.MigratorRollback, error.Code);
    }
}
