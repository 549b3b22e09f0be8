/*
 * Checks the package catalog as a whole. The first test loads the built-in entries and requires
 * unique ids and URLs built from the current packages base URL plus the file name. It then finds
 * every concrete prerequisite installer by reflection and requires each to be offered at least one
 * entry for a server of its OS family and service host. It also requires the Docker runtime image
 * resolver to give an image for each supported .NET runtime version. The second test writes an
 * override file into the local data directory and reloads the catalog. It checks that overrides
 * replace built-ins by id, that legacy release URLs move to the current host, and that a malformed
 * file fails when entries are read.
 */
using Belrotec.LogiMaster.Deploy.Installers;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.Updates;

namespace Belrotec.LogiMaster.Deploy.Tests.Domain;

/// <summary>The built-in package catalog, its local override and the release URL migration.</summary>
public partial class RulesTests
{
    [Fact]
    public void Built_in_catalog_has_what_every_installer_and_the_runtime_image_resolver_look_up()
    {
        // A fresh temporary root gives the catalog its own local paths, so no override file from
        // another run sits in its data directory.
        var catalog = new PackageCatalog(new LocalPaths(Directory.CreateTempSubdirectory("rules-paths").FullName));
        var entries = PackageCatalog.LoadBuiltIn();
        // Counting ids distinct under an ordinal case-insensitive comparer and comparing with the
        // total fails on any duplicate, including ids that differ only in case: "redis" and
        // "Redis" would count as one.
        Assert.Equal(entries.Count, entries.Select(e => e.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        // Every built-in URL must be exactly the current base URL plus its file name, so an entry
        // pointing anywhere else, the legacy host included, fails here.
        Assert.All(entries, e => Assert.Equal(DeployConsts.Releases.PackagesBaseUrl + e.FileName, e.Url));

        // Reflection picks up every concrete IPrerequisiteInstaller in the catalog's assembly, so
        // a new installer is covered without editing the test; each needs a public parameterless
        // constructor or Activator.CreateInstance throws.
        var installers = typeof(PackageCatalog).Assembly.GetTypes()
            .Where(t => typeof(IPrerequisiteInstaller).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false })
            .Select(t => (IPrerequisiteInstaller)Activator.CreateInstance(t)!).ToList();
        foreach (var installer in installers)
        {
            // A null ServiceHost on the installer is treated as Native, so the server offered to
            // the catalog matches what the installer targets.
            var server = new ServerEntry { Os = installer.Family, ServiceHost = installer.ServiceHost ?? ServiceHostKind.Native };
            var offered = catalog.ForServer(installer.Prerequisite, server);
            Assert.True(offered.Count > 0, $"{installer.GetType().Name} has no catalog entry");
            // Docker image entries must carry a non-empty first argument, the image reference, as
            // in "redis:7.2.0" in the override test below.
            Assert.All(offered.Where(e => e.InstallKind == InstallKind.DockerImage), e => Assert.NotEmpty(e.Args[0]));
            // Every helper id an installer names must resolve through Get and be classed as a
            // helper by IsHelper.
            Assert.All(installer.HelperCatalogIds, id => Assert.True(PackageCatalog.IsHelper(catalog.Get(id))));
        }

        var resolver = new DockerRuntimeImageResolver(catalog);
        foreach (var version in DeployConsts.SupportedDotnetRuntimeVersions)
        {
            var server = new ServerEntry { Os = OsFamily.Linux, Prerequisites = [new() { Kind = Prerequisite.DotnetRuntime, Version = version }] };
            // For version "9.0" the image must begin with the aspnet tag "9.0." followed by more
            // text, so a bare "9.0" tag would fail and a full patch tag is required.
            Assert.StartsWith("mcr.microsoft.com/dotnet/aspnet:" + version + ".", resolver.Resolve(server));
        }

        // The units start the binaries where DockerStaticInstaller copies them and share one socket.
        Assert.Contains("ExecStart=/usr/bin/containerd\n", PackageCatalog.ReadEmbeddedText("containerd.service"));
        Assert.Contains("ListenStream=/run/docker.sock\n", PackageCatalog.ReadEmbeddedText("docker.socket"));
        var docker = PackageCatalog.ReadEmbeddedText("docker.service");
        // The trailing newline in each expected text anchors the match at the end of the line, so
        // extra flags after the expected ones would fail.
        Assert.Contains("ExecStart=/usr/bin/dockerd -H fd:// --containerd=/run/containerd/containerd.sock\n", docker);
        // The docker service must require the socket unit whose listen path is checked above.
        Assert.Contains("Requires=docker.socket\n", docker);
    }

    [Fact]
    public void Override_file_replaces_entries_by_id_and_legacy_release_urls_move_to_the_current_host()
    {
        var paths = new LocalPaths(Directory.CreateTempSubdirectory("rules-paths").FullName);
        var catalog = new PackageCatalog(paths);
        // Single() fails unless the built-ins offer exactly one Linux Redis entry; its id is
        // reused below in upper case.
        var redis = catalog.For(Prerequisite.Redis, OsFamily.Linux).Single();

        Directory.CreateDirectory(paths.DataDirectory);
        // The first entry reuses the built-in Redis id in upper case to show that ids match
        // case-insensitively; the second names the legacy base URL to exercise migration.
        File.WriteAllText(paths.PackageCatalogOverrideFile, $$"""
            [
              {"id": "{{redis.Id.ToUpperInvariant()}}", "prerequisite": "Redis", "os": "Linux", "version": "7.2.0",
               "fileName": "redis.tar", "url": "http://127.0.0.1:8123/redis.tar", "installKind": "DockerImage", "args": ["redis:7.2.0"]},
              {"id": "nssm-legacy", "prerequisite": "Nssm", "os": "Windows", "version": "2.23",
               "fileName": "nssm-2.23.zip", "url": "{{DeployConsts.Releases.LegacyPackagesBaseUrl}}nssm-2.23.zip", "installKind": "Zip"}
            ]
            """);
        // The file is written after the catalog was built, so the test reloads before reading.
        catalog.Reload();

        var replaced = catalog.For(Prerequisite.Redis, OsFamily.Linux).Single();
        // The override replaces the whole entry: both its URL and its image argument win over the
        // built-in values.
        Assert.Equal(("http://127.0.0.1:8123/redis.tar", "redis:7.2.0"), (replaced.Url, replaced.Args[0]));
        // Though the override names the legacy base URL, Get returns the current base URL with the
        // same file name.
        Assert.Equal(DeployConsts.Releases.PackagesBaseUrl + "nssm-2.23.zip", catalog.Get("nssm-legacy").Url);
        // An override with a new id is added beside the built-in Nssm entry rather than replacing
        // it, which gives two Windows entries.
        Assert.Equal(2, catalog.For(Prerequisite.Nssm, OsFamily.Windows).Count);
        Assert.Throws<PackageCatalogEntryNotFoundException>(() => catalog.Get("no-such-package"));

        // The legacy client manifest URL maps to the current one, and a URL the migrator does not
        // recognise passes through unchanged.
        Assert.Equal(DeployConsts.Releases.ClientManifestUrl, ReleaseUrlMigrator.Migrate(DeployConsts.Releases.LegacyClientManifestUrl));
        Assert.Equal("https://example.org/client/latest.json", ReleaseUrlMigrator.Migrate("https://example.org/client/latest.json"));

        // A malformed override does not make Reload throw; the error surfaces only when Entries is
        // read.
        File.WriteAllText(paths.PackageCatalogOverrideFile, "{ not json");
        catalog.Reload();
        Assert.Throws<InvalidOperationException>(() => catalog.Entries);
    }
}
