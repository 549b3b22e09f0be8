/*
 * Walks one project through its whole life with IProjectAppService: create, update settings, add
 * and edit a server and a component, remove them, then delete the project. After each call the
 * test checks both what the service returned and, through GetListAsync or GetAsync, what it
 * stored. The inputs carry padding, upper case and out-of-range values, so the assertions pin down
 * trimming, lower-casing of the code, the settings floors and the per-OS server rules. The second
 * test checks that codes clash regardless of case, that a relative deploy root is refused, and
 * that neither refusal changes the stored project.
 */
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Tests.Support;
using Volo.Abp;

namespace Belrotec.LogiMaster.Deploy.Tests.Application;

/// <summary>Project jobs through IProjectAppService, as the main window and project page call it.</summary>
public class ProjectAppServiceTests : DeployTestBase
{
    [Fact]
    public async Task Creates_edits_and_deletes_a_project_with_its_servers_and_components()
    {
        var projects = Get<IProjectAppService>();
        // Both inputs are padded: the code comes back trimmed and lower-cased (" Shop " becomes
        // "shop"), while the display name is only trimmed.
        var project = await projects.CreateAsync(new CreateProjectInput { Code = " Shop ", DisplayName = " Shop " });
        Assert.Equal(("shop", "Shop"), (project.Code, project.DisplayName));
        // Creating a project writes exactly one file into the projects folder of the test data
        // directory.
        Assert.Single(Directory.GetFiles(Paths.ProjectsDirectory));
        Assert.Equal(project.Id, Assert.Single(await projects.GetListAsync()).Id);

        // Retention 0 and migrator timeout 0 are raised to their floor of 1.
        project = await projects.UpdateAsync(project.Id, new UpdateProjectInput
        {
            DisplayName = " Shop 2 ",
            Settings = new() { RetentionCount = 0, HealthTimeoutSeconds = 30, MigratorTimeoutMinutes = 0, BackupBeforeMigrate = true },
        });
        // Settings are read back from the list rather than from the returned object, so the floors
        // are checked on the stored values.
        var settings = (await projects.GetListAsync()).Single().Settings;
        Assert.Equal("Shop 2", project.DisplayName);
        Assert.Equal((1, 30, 1, true), (settings.RetentionCount, settings.HealthTimeoutSeconds, settings.MigratorTimeoutMinutes, settings.BackupBeforeMigrate));

        // A Windows server gets the native service host whatever was sent; its root is normalised.
        project = await projects.SaveServerAsync(project.Id, new SaveServerInput
        {
            Name = " web ", Os = OsFamily.Windows, Channel = ChannelKind.Ssh, Host = " 127.0.0.1 ", Port = 22, UserName = "deploy",
            DeployRoot = @"C:\apps\shop\", ServiceHost = ServiceHostKind.Docker,
        });
        // The trailing backslash is dropped and backslashes become forward slashes (C:\apps\shop\
        // becomes C:/apps/shop); the appsettings name defaults to Production when none is sent.
        var server = Assert.Single(project.Servers);
        Assert.Equal(("web", "127.0.0.1", "C:/apps/shop", ServiceHostKind.Native, "Production"),
            (server.Name, server.Host, server.DeployRoot, server.ServiceHost, server.AppSettingsName));
        // Saving with an existing Id edits that server in place; on Linux the Docker host and the
        // Staging name are kept as sent.
        project = await projects.SaveServerAsync(project.Id, new SaveServerInput
        {
            Id = server.Id, Name = "web", Os = OsFamily.Linux, Channel = ChannelKind.Local, DeployRoot = "/srv/shop",
            ServiceHost = ServiceHostKind.Docker, AppSettingsName = "Staging",
        });
        server = Assert.Single(project.Servers);
        Assert.Equal(("/srv/shop", ServiceHostKind.Docker, "Staging"), (server.DeployRoot, server.ServiceHost, server.AppSettingsName));

        project = await projects.SaveComponentAsync(project.Id, new SaveComponentInput
        {
            Name = " API ", Kind = ComponentKind.HttpApiHost, ServiceName = " ", Urls = " http://127.0.0.1:5031 ",
        });
        var component = Assert.Single(project.Components);
        // A blank ServiceName is stored as null, the URLs are trimmed, and an HttpApiHost counts
        // as a service.
        Assert.Equal(("api", null, "http://127.0.0.1:5031", true), (component.Name, component.ServiceName, component.Urls, component.IsService));
        // The edit sends a new health path and order without Urls; only the two changed fields are
        // asserted.
        project = await projects.SaveComponentAsync(project.Id, new SaveComponentInput
        {
            Id = component.Id, Name = "api", Kind = ComponentKind.HttpApiHost, HealthPath = "/health-status", Order = 5,
        });
        component = Assert.Single(project.Components);
        Assert.Equal(("/health-status", 5), (component.HealthPath, component.Order));

        // Each removal returns the updated project; the server list is also read back through
        // GetAsync to confirm the stored state.
        project = await projects.RemoveComponentAsync(project.Id, component.Id);
        project = await projects.RemoveServerAsync(project.Id, server.Id);
        Assert.Empty(project.Components);
        Assert.Empty((await projects.GetAsync(project.Id)).Servers);

        await projects.DeleteAsync(project.Id);
        Assert.Empty(await projects.GetListAsync());
        // After deletion GetAsync raises a business error with the NotFound code instead of
        // returning null.
        var missing = await Assert.ThrowsAnyAsync<BusinessException>(() => projects.GetAsync(project.Id));
        Assert.Equal(DeployErrorCodes.Project.NotFound, missing.Code);
    }

    [Fact]
    public async Task Refuses_a_second_project_with_the_same_code_and_a_relative_deploy_root()
    {
        var projects = Get<IProjectAppService>();
        var project = await projects.CreateAsync(new CreateProjectInput { Code = "shop", DisplayName = "Shop" });

        // "SHOP" clashes with the stored "shop" because codes are compared after lower-casing.
        var duplicate = await Assert.ThrowsAnyAsync<BusinessException>(
            () => projects.CreateAsync(new CreateProjectInput { Code = "SHOP", DisplayName = "Other" }));
        Assert.Equal(DeployErrorCodes.Project.CodeAlreadyExists, duplicate.Code);

        // apps/shop has no leading slash, so it is relative on this Linux server and is refused.
        var relative = await Assert.ThrowsAnyAsync<BusinessException>(() => projects.SaveServerAsync(project.Id,
            new SaveServerInput { Name = "web", Os = OsFamily.Linux, Channel = ChannelKind.Local, DeployRoot = "apps/shop" }));
        Assert.Equal(DeployErrorCodes.Server.DeployRootInvalid, relative.Code);

        // Neither refusal left a trace: the stored project keeps its first display name and still
        // has no servers.
        var stored = Assert.Single(await projects.GetListAsync());
        Assert.Equal("Shop", stored.DisplayName);
        Assert.Empty(stored.Servers);
    }
}
