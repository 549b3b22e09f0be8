/*
 * Exercises the deploy domain rules without remote servers. A zip built in a temp directory is
 * analysed into components, mapped onto a project's component definitions and turned into an
 * ordered plan. Retention picks versions to delete, and the cleanup command runs against a proxied
 * shell channel. Prerequisite defaults and backup steps are checked, and Linux and Windows quoting
 * are proven by running real bash. Shared helpers build zips, command contexts and definitions,
 * and Fake implements any interface by routing every call to one handler keyed by method name.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Belrotec.LogiMaster.Deploy.Backups;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Backup;
using Belrotec.LogiMaster.Deploy.Commands.Versioning;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Pipelines;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Probes;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Versions;

namespace Belrotec.LogiMaster.Deploy.Tests.Domain;

/// <summary>The domain rules the jobs rest on: package analysis, plan mapping, retention, defaults, scripts.</summary>
public partial class RulesTests
{
    /// <summary>
    /// Runtime configs in two shapes: a frameworks array naming both the core and ASP.NET Core
    /// frameworks, and a single framework object naming only the core one; the tests expect the
    /// array form to be reported as Microsoft.AspNetCore.App.
    /// </summary>
    private const string AspNet9 = """{"runtimeOptions":{"frameworks":[{"name":"Microsoft.NETCore.App","version":"9.0.0"},{"name":"Microsoft.AspNetCore.App","version":"9.0.0"}]}}""";
    private const string NetCore9 = """{"runtimeOptions":{"framework":{"name":"Microsoft.NETCore.App","version":"9.0.0"}}}""";

    [Fact]
    public async Task Zip_is_analysed_into_components_that_map_onto_a_plan_in_deploy_order()
    {
        // The api, migrator and web folders each get a dll, a runtimeconfig and a deps file. The
        // Blazor client config and tools/helper have a runtimeconfig with no matching dll or deps.
        // Only the three full sets are expected to come out as components.
        var zip = MakeZip(
            ("api/Demo.HttpApi.Host.dll", "x"), ("api/Demo.HttpApi.Host.runtimeconfig.json", AspNet9), ("api/Demo.HttpApi.Host.deps.json", "{}"),
            ("migrator/Demo.DbMigrator.dll", "x"), ("migrator/Demo.DbMigrator.runtimeconfig.json", NetCore9), ("migrator/Demo.DbMigrator.deps.json", "{}"),
            ("web/Demo.Blazor.dll", "x"), ("web/Demo.Blazor.runtimeconfig.json", AspNet9), ("web/Demo.Blazor.deps.json", "{}"),
            ("web/Demo.Blazor.Client.runtimeconfig.json", NetCore9), ("web/wwwroot/_framework/blazor.boot.json", "{}"),
            ("tools/helper.runtimeconfig.json", NetCore9));

        var analysis = await new PackageAnalyzer().AnalyzeAsync([zip]);

        Assert.False(analysis.IsPatch);
        Assert.Equal(["api", "migrator", "web"], analysis.Components.Select(c => c.RelativeDir));
        Assert.Equal([ComponentKind.HttpApiHost, ComponentKind.DbMigrator, ComponentKind.BlazorWebAssemblyHost],
            analysis.Components.Select(c => c.Kind));
        // With both frameworks listed, the ASP.NET Core one is reported, its version parsed into
        // System.Version.
        Assert.Equal(("Microsoft.AspNetCore.App", new Version(9, 0, 0)),
            (analysis.Components[0].FrameworkName, analysis.Components[0].FrameworkVersion));
        // The migrator ships no appsettings.Production.json and gets a warning naming that file
        // rather than an error.
        Assert.Contains(analysis.Components[1].Warnings, w => w.Contains("appsettings.Production.json"));
        // The analysis hash must equal the SHA-256 of the single input zip.
        Assert.Equal(PackageAnalyzer.Sha256Of(zip), analysis.Sha256);

        var project = new Project(Guid.NewGuid(), "demo", "Demo");
        // Orders migrator 0, api 1, web 2 differ from both the zip order (api, migrator, web) and
        // the definition order (api, web, migrator), so each later assertion shows which order is
        // used.
        var api = Def("api", ComponentKind.HttpApiHost, 1, "http://0.0.0.0:5000");
        var web = Def("web", ComponentKind.BlazorWebAssemblyHost, 2, null);
        var migrator = Def("migrator", ComponentKind.DbMigrator, 0, null);
        project.Components.AddRange([api, web, migrator]);
        // The api takes its listen URL from its definition and the web from this server's
        // per-component map, so both sources are exercised.
        var server = new ServerEntry { ComponentUrls = { ["web"] = "http://0.0.0.0:5001" } };
        project.Servers.Add(server);

        var mappings = ComponentMapper.Map(analysis, project);
        // Mappings follow the analysis order api, migrator, web, not the Order values.
        Assert.Equal([api.Id, migrator.Id, web.Id], mappings.Select(m => m.ComponentId!.Value));

        var inputs = mappings.Select(m => new DeployMappingInput(m.Component.RelativeDir, m.ComponentId!.Value)).ToList();
        var plan = new DeployPlanBuilder().Build(analysis, inputs, project);
        // The plan sorts by Order: migrator 0, api 1, web 2.
        Assert.Equal(["migrator", "api", "web"], plan.Components.Select(c => c.Name));
        Assert.True(plan.ShouldRunMigrator);
        // The entry dll is the bare file name, without the api/ folder.
        Assert.Equal("Demo.HttpApi.Host.dll", plan.Components[1].EntryDll);

        // A component mapped twice, and a service whose listen URL is found nowhere, fail the plan.
        Assert.Throws<PackageDuplicateMappingException>(() => new DeployPlanBuilder().Build(analysis,
            [new DeployMappingInput("api", api.Id), new DeployMappingInput("WEB", api.Id)], project));
        // The web definition has no Urls, so once the server map is empty the web listen URL is
        // found nowhere and the same inputs now fail.
        server.ComponentUrls.Clear();
        Assert.Throws<ServerDeployRootInvalidException>(() => new DeployPlanBuilder().Build(analysis, inputs, project));
    }

    [Fact]
    public async Task Zip_without_deps_is_rejected_and_zip_without_entry_manifest_becomes_a_patch()
    {
        // The runtimeconfig marks the dll as an entry assembly, but without deps.json the analyser
        // refuses the package.
        var noDeps = MakeZip(("Demo.HttpApi.Host.dll", "x"), ("Demo.HttpApi.Host.runtimeconfig.json", AspNet9));
        await Assert.ThrowsAsync<PackageEntryDllMissingDepsException>(() => new PackageAnalyzer().AnalyzeAsync([noDeps]));

        // There is no runtimeconfig anywhere, so nothing is an entry assembly and the whole zip
        // becomes a patch of loose files.
        var loose = MakeZip(("bin/Demo.Domain.dll", "x"), ("appsettings.json", "{}"));
        var patch = await new PackageAnalyzer().AnalyzeAsync([loose]);
        Assert.True(patch.IsPatch);
        Assert.Empty(patch.Components);
        // Patch file names drop their folders, so bin/Demo.Domain.dll appears as Demo.Domain.dll;
        // ordinal sorting makes the check independent of zip order.
        Assert.Equal(["Demo.Domain.dll", "appsettings.json"], patch.Patch!.Files.Select(f => f.FileName).Order(StringComparer.Ordinal));
        // A patch cannot be planned as a full deploy, even with no mappings.
        Assert.Throws<InvalidOperationException>(() => new DeployPlanBuilder().Build(patch, [], new Project()));
    }

    [Fact]
    public async Task Cleanup_deletes_beyond_keep_count_but_never_current_or_previous_and_survives_a_failed_removal()
    {
        // Newest first: 06 is current, 01 (rolled back from) is previous; keep 2 → 04, 03, 02 go; 03 fails to delete.
        var stamps = new[] { "20240106-000000", "20240105-000000", "20240104-000000", "20240103-000000", "20240102-000000", "20240101-000000" };
        // Reverse hands the policy the list oldest first, while the expected result is newest
        // first: 04, 03, 02.
        var versions = stamps.Select(s => new VersionInfo(s, null, s == stamps[0], s == stamps[5])).Reverse().ToList();
        Assert.Equal([stamps[2], stamps[3], stamps[4]], RetentionPolicy.SelectForDeletion(versions, 2).Select(v => v.Stamp));

        var scripts = new List<string>();
        // Every IShellChannel call is routed by name. RunAsync records the script, and the result
        // is a failure for stamp 03. ListAsync returns an empty listing, and any other call
        // completes at once.
        var channel = Fake.Of<IShellChannel>((method, args) => method switch
        {
            "RunAsync" => Task.FromResult(Record(scripts, ((ShellRequest)args[0]!).Script)),
            "ListAsync" => Task.FromResult<IReadOnlyList<RemoteEntry>>([]),
            _ => Task.CompletedTask,
        });
        // The store answers every call with the same six versions, whatever the method or
        // arguments.
        var store = Fake.Of<IRemoteVersionStore>((_, _) => Task.FromResult<IReadOnlyList<VersionInfo>>(versions));
        var context = Context(new LinuxPlatform(), new ServerEntry(), channel);
        context.Project.Components.Add(Def("api", ComponentKind.HttpApiHost, 0, null));

        // Keep count 2, as in the policy check above.
        await new CleanupVersionsCommand(store, 2).ExecuteAsync(context, new Progress<CommandOutput>(), default);

        // Three scripts ran, one per selected version of the single api component, the failing one
        // included, so a failed removal does not stop the loop.
        Assert.Equal(3, scripts.Count);
        // Only successful removals are recorded, as component/stamp, so 03 is absent.
        Assert.Equal(["api/" + stamps[2], "api/" + stamps[4]], context.Get<List<string>>("Cleanup:Deleted")!);

        static ShellResult Record(List<string> scripts, string script)
        {
            scripts.Add(script);
            // Exit code 1 with stderr text for the 03 removal simulates a busy directory; every
            // other removal succeeds.
            return new ShellResult(script.Contains("20240103") ? 1 : 0, "", "busy", TimeSpan.Zero);
        }
    }

    [Fact]
    public void Prerequisite_defaults_fill_blanks_and_backup_steps_cover_only_databases()
    {
        var pg = new ServerPrerequisite { Kind = Prerequisite.PostgreSql, Host = " ", Port = 0, User = " admin ", Database = " " }.WithDefaults();
        Assert.Equal(("127.0.0.1", 0, "admin", (string?)null), (pg.Host, pg.Port, pg.User, pg.Database));
        // Redis gets port 6379 and no user.
        var redis = new ServerPrerequisite { Kind = Prerequisite.Redis }.WithDefaults();
        Assert.Equal((6379, (string?)null), (redis.Port, redis.User));
        // The dotnet runtime defaults to /opt/dotnet, and a bare ServerEntry reports version 9.0.
        Assert.Equal(("/opt/dotnet", "9.0"),
            (ServerPrerequisite.DefaultFor(Prerequisite.DotnetRuntime).InstallDir, new ServerEntry().GetPrerequisite(Prerequisite.DotnetRuntime).Version));

        var server = new ServerEntry { Prerequisites = [new() { Kind = Prerequisite.PostgreSql }, new() { Kind = Prerequisite.Redis }, new() { Kind = Prerequisite.DotnetRuntime }] };
        // The channel and second argument are null! because the test only lists the steps and
        // never runs them.
        var steps = BackupSteps.For(Context(new LinuxPlatform(), server, null!), null!);
        // Of PostgreSQL, Redis and the runtime, only PostgreSQL yields steps, four of them, each
        // named with the PostgreSql kind suffix.
        Assert.Equal(4, steps.Count);
        Assert.All(steps, s => Assert.EndsWith(":" + DatabaseKind.PostgreSql, s.Name));

        // With PostgreSQL removed no database remains, which throws rather than returning an empty
        // list.
        server.Prerequisites.RemoveAt(0);
        Assert.Throws<BackupNoDatabaseConfiguredException>(() => BackupSteps.For(Context(new LinuxPlatform(), server, null!), null!));
    }

    [Fact]
    public void Platform_quoting_survives_the_shell_and_the_windows_encoding()
    {
        var linux = new LinuxPlatform();
        // Mixes single and double quotes, $, backticks, backslash, semicolon, newline, glob, a
        // destructive-looking command and non-ASCII text, so any quoting gap would change printf's
        // output or exit code.
        const string nasty = "it's a $HOME `id` \"x\" \\ ; rm -rf /\n* 中文";
        // printf %s prints its argument verbatim, so exact equality proves the quoted text reached
        // bash as one unchanged argument.
        Assert.Equal((0, nasty), Bash("printf %s " + linux.Quote(nasty)));

        var windows = new WindowsPlatform();
        // PowerShell single-quoted strings double embedded quotes and leave $env:X unexpanded.
        Assert.Equal("'O''Brien $env:X'", windows.Quote("O'Brien $env:X"));
        var wrapped = windows.WrapScript("Write-Output " + windows.Quote("中文"), false);
        // The last space-separated argument is Base64 text, and decoding it as UTF-16LE must give
        // back the wrapped script with the Chinese text intact.
        var encoded = windows.BuildInvocation(wrapped, false).Arguments.Split(' ')[^1];
        Assert.Equal(wrapped, Encoding.Unicode.GetString(Convert.FromBase64String(encoded)));
    }

    [Fact]
    public void Failed_login_reports_its_reason_under_the_platform_strict_mode()
    {
        // A fake psql found first on PATH prints a refusal to stderr and exits 2, so the auth
        // check runs without a database.
        var bin = Directory.CreateTempSubdirectory("rules-bin").FullName;
        File.WriteAllText(Path.Combine(bin, "psql"), "#!/bin/sh\necho 'password authentication failed for user \"postgres\"' >&2\nexit 2\n");
        // The owner gets read and execute, the minimum for the shebang script to be found and run
        // through PATH.
        File.SetUnixFileMode(Path.Combine(bin, "psql"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var config = new ServerPrerequisite { Kind = Prerequisite.PostgreSql, Password = "wrong" }.WithDefaults();
        var script = new ExposedChecker().Script(Context(new LinuxPlatform(), new ServerEntry(), null!), config);

        // Exit 0 with AUTH_FAIL and the stderr text shows that the script catches psql's failure
        // instead of aborting under the wrapper's strict mode.
        Assert.Equal((0, "AUTH_FAIL|password authentication failed for user \"postgres\""), Bash(script, bin));
    }

    /// <summary>
    /// Exposes the protected BuildAuthScript so its text can be run by bash directly.
    /// </summary>
    private sealed class ExposedChecker : ExternalServiceChecker
    {
        public string Script(CommandContext context, ServerPrerequisite config)
            => BuildAuthScript(context, config.Kind, config, config.Host!, config.Port!.Value);
    }

    /// <summary>Runs a body the way the Linux platform wraps and invokes it, with an optional PATH prefix.</summary>
    private static (int, string) Bash(string body, string? pathPrefix = null)
    {
        var linux = new LinuxPlatform();
        // Uses the platform's own wrapping and invocation, so bash runs exactly the command line
        // the Linux platform would build.
        var invocation = linux.BuildInvocation(linux.WrapScript(body, false), false);
        var start = new ProcessStartInfo(invocation.FileName, invocation.Arguments) { RedirectStandardOutput = true };
        if (pathPrefix is not null)
        {
            // Prepending puts the fake tools ahead of the real ones of the same name.
            start.Environment["PATH"] = pathPrefix + ":" + Environment.GetEnvironmentVariable("PATH");
        }

        using var process = Process.Start(start)!;
        // Reading stdout to the end before WaitForExit avoids a deadlock when the output fills the
        // pipe buffer.
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Trailing newlines are trimmed so callers can compare exact text.
        return (process.ExitCode, stdout.TrimEnd('\n'));
    }

    /// <summary>
    /// The project holds only the given server, and the layout is rooted at /srv/apps for project
    /// demo.
    /// </summary>
    private static CommandContext Context(IPlatform platform, ServerEntry server, IShellChannel channel) => new()
    {
        Channel = channel,
        Platform = platform,
        Project = new Project(Guid.NewGuid(), "demo", "Demo") { Servers = [server] },
        Server = server,
        Layout = RemoteLayout.Create(platform, "/srv/apps", "demo"),
        RunId = "test",
        Operator = "tester",
    };

    private static ComponentDefinition Def(string name, ComponentKind kind, int order, string? urls)
        => new() { Id = Guid.NewGuid(), Name = name, Kind = kind, Order = order, Urls = urls };

    /// <summary>
    /// Each call writes into its own temp directory, so zips never clash. The archive is disposed
    /// when the method exits, so the file is complete before the caller reads it.
    /// </summary>
    private static string MakeZip(params (string Name, string Content)[] entries)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("rules-zip").FullName, "package.zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            // Disposing the writer closes the entry stream before the next entry is created, since
            // an archive in create mode allows one open entry at a time.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }

        return path;
    }

    /// <summary>Interface stand-in whose members all answer through one handler (name, arguments).</summary>
    public class Fake : DispatchProxy
    {
        /// <summary>
        /// Until Of replaces it, the handler answers every call with null.
        /// </summary>
        private Func<string, object?[], object?> _handler = (_, _) => null;

        public static T Of<T>(Func<string, object?[], object?> handler) where T : class
        {
            // DispatchProxy.Create builds a type that implements T and derives from Fake; casting
            // through object reaches its handler field.
            var proxy = Create<T, Fake>();
            ((Fake)(object)proxy)._handler = handler;
            return proxy;
        }

        /// <summary>
        /// Only the method name reaches the handler, so overloads sharing a name get the same
        /// answer; null arguments become an empty array.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => _handler(method!.Name, args ?? []);
    }
}
