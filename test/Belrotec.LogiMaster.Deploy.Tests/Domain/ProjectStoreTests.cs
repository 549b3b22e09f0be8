/*
 * Saves two projects through one ProjectStore and re-saves one after a change, then reads them
 * through a second store on the same folder, so every check reflects what was written to disk. It
 * covers listing by code, lookup by id and by code, the schema version, the component kind, the
 * per-server URL override matched without regard to case, and deletion.
 */
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Tests.Domain;

/// <summary>The JSON project store in a temporary data folder, as a new store instance would reload it.</summary>
public class ProjectStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lm-store-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Saves_lists_finds_and_deletes_whole_projects()
    {
        var store = new ProjectStore(new LocalPaths(_root));
        var a = new Project(Guid.NewGuid(), "alpha", "Alpha");
        a.Components.Add(new ComponentDefinition { Id = Guid.NewGuid(), Name = "api", Kind = ComponentKind.HttpApiHost });
        var server = new ServerEntry { Id = Guid.NewGuid(), Name = "s1", Os = OsFamily.Linux, DeployRoot = "/srv" };
        // The override is keyed in upper case; after reload the lookup must still match the
        // component named api.
        server.ComponentUrls["API"] = "http://0.0.0.0:5031";
        a.Servers.Add(server);
        var b = new Project(Guid.NewGuid(), "beta", "Beta");
        await store.SaveAsync(a);
        await store.SaveAsync(b);
        a.DisplayName = "Alpha 2";
        // Saving the same id again replaces the stored project rather than adding another: the
        // list below still holds two.
        await store.SaveAsync(a);

        // A new instance on the same folder, so the reads below come from disk, not from the first
        // store.
        var reloaded = new ProjectStore(new LocalPaths(_root));
        Assert.Equal(["alpha", "beta"], (await reloaded.GetListAsync()).Select(p => p.Code));
        var found = await reloaded.FindAsync(a.Id);
        Assert.NotNull(found);
        Assert.Equal("Alpha 2", found.DisplayName);
        Assert.Equal(Project.CurrentSchemaVersion, found.SchemaVersion);
        Assert.Equal(ComponentKind.HttpApiHost, found.Components.Single().Kind);
        // The component is named "api" and the override was keyed "API": still found after reload.
        Assert.Equal("http://0.0.0.0:5031", found.Servers.Single().EffectiveUrls(found.Components.Single()));
        Assert.Equal(b.Id, (await reloaded.FindByCodeAsync("beta"))?.Id);
        // An unknown code gives null, not an error.
        Assert.Null(await reloaded.FindByCodeAsync("gamma"));

        await reloaded.DeleteAsync(b.Id);
        Assert.Null(await reloaded.FindAsync(b.Id));
        Assert.Single(await reloaded.GetListAsync());
    }
}
