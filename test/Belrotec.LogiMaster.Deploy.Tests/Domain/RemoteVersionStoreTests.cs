/*
 * Exercises RemoteVersionStore over the Local channel against a temporary deploy root. The context
 * is built like the one for a Local Linux server without sudo, and the store's resolver knows only
 * the symlink pointer. The first test writes two deploy records, adds a third version folder with
 * no record and uploads a pointer file. It then checks that records round-trip and that versions
 * list newest first with current and previous marks. The second test appends three history events
 * and reads back the last two, newest first.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Pointers;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Versions;

namespace Belrotec.LogiMaster.Deploy.Tests.Domain;

/// <summary>The remote version store over the Local channel, in a temporary deploy root on this host.</summary>
public class RemoteVersionStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lm-deploy-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>The context as DeployAppServiceBase.CreateContext builds it for a Local server.</summary>
    private CommandContext Context()
    {
        // Local channel, Linux platform and no sudo, with the temporary folder as the deploy root.
        var server = new ServerEntry { Id = Guid.NewGuid(), Channel = ChannelKind.Local, Os = OsFamily.Linux, UseSudo = false, DeployRoot = _root };
        var platform = new LinuxPlatform();
        return new CommandContext
        {
            Channel = new LocalShellChannel(server, platform, new DeployOptions()),
            Platform = platform,
            Project = new Project(Guid.NewGuid(), "demo", "Demo"),
            Server = server,
            Layout = RemoteLayout.Create(platform, server.DeployRoot, "demo"),
            RunId = "run",
            Operator = "tester",
        };
    }

    /// <summary>
    /// The resolver is given only the symlink pointer kind.
    /// </summary>
    private static RemoteVersionStore Store() => new(new CurrentPointerResolver([new SymlinkCurrentPointer()]));

    [Fact]
    public async Task Records_round_trip_and_versions_list_newest_first_with_pointer_marks()
    {
        var ctx = Context();
        var store = Store();
        // Reading a record that was never written gives null rather than throwing.
        Assert.Null(await store.ReadDeployRecordAsync(ctx, "api", "20250101-100000", default));

        foreach (var stamp in new[] { "20250101-100000", "20250102-100000" })
        {
            await store.WriteDeployRecordAsync(ctx, new DeployRecord
            {
                Stamp = stamp, Project = "demo", Component = "api", Kind = ComponentKind.HttpApiHost,
                EntryDll = "Api.dll", Status = DeployStatus.Deployed, Package = new() { Sha256 = "ab", SizeBytes = 3 },
            }, default);
        }
        // A version folder without a deploy record must still be listed, with a null record.
        Directory.CreateDirectory(ctx.Layout.VersionDir("api", "20250103-100000"));
        // The pointer is written directly through the channel; the current and previous marks come
        // from it, not from the records.
        await ctx.Channel.UploadTextAsync(
            new PointerFile { Current = "20250102-100000", Previous = "20250101-100000" }.ToJson(), ctx.Layout.PointerFile("api"));

        var record = await store.ReadDeployRecordAsync(ctx, "api", "20250102-100000", default);
        Assert.NotNull(record);
        Assert.Equal(("Api.dll", DeployStatus.Deployed, ComponentKind.HttpApiHost, 3L),
            (record.EntryDll, record.Status, record.Kind, record.Package!.SizeBytes));

        var versions = await store.ListVersionsAsync(ctx, "api", default);
        // Newest first by stamp, including the folder without a record.
        Assert.Equal(["20250103-100000", "20250102-100000", "20250101-100000"], versions.Select(v => v.Stamp));
        Assert.Null(versions[0].Record);
        Assert.Equal((false, false), (versions[0].IsCurrent, versions[0].IsPrevious));
        Assert.Equal((true, false), (versions[1].IsCurrent, versions[1].IsPrevious));
        Assert.Equal((false, true), (versions[2].IsCurrent, versions[2].IsPrevious));
        Assert.Equal("20250101-100000", versions[2].Record?.Stamp);
        // Nothing was written for web, so its version list is empty.
        Assert.Empty(await store.ListVersionsAsync(ctx, "web", default));
    }

    [Fact]
    public async Task History_appends_lines_and_reads_the_last_ones_newest_first()
    {
        var ctx = Context();
        var store = Store();
        // With no history file yet, the read returns an empty list.
        Assert.Empty(await store.ReadHistoryAsync(ctx, 10, default));
        foreach (var op in new[] { "deploy", "restart", "rollback" })
        {
            await store.AppendHistoryAsync(ctx, new HistoryEvent { Operation = op, Component = "api", Operator = "tester" }, default);
        }

        // Each append adds exactly one line to the history file.
        Assert.Equal(3, File.ReadAllLines(ctx.Layout.HistoryFile).Length);
        var events = await store.ReadHistoryAsync(ctx, 2, default);
        // Asking for 2 returns the last two appended, newest first.
        Assert.Equal(["rollback", "restart"], events.Select(e => e.Operation));
        Assert.Equal("api", events[0].Component);
    }
}
