/*
 * Tests the rules beneath environment jobs against real and recorded shells. The MySQL dump
 * strategy's tool-check and backup scripts run over a local channel against a loopback MariaDB and
 * Docker containers. Install plans come from the prerequisite app service for servers saved
 * through the project service. The Windows installer and probe scripts are captured by a recording
 * fake channel. Recording builds a Windows CommandContext whose channel appends each script or
 * upload to a list and always answers one fixed stdout. Context assembles the project, server,
 * platform and remote layout that every strategy reads.
 */
using System.IO.Compression;
using Belrotec.LogiMaster.Deploy.Backups;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Installers;
using Belrotec.LogiMaster.Deploy.Installers.Windows;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Prerequisites;
using Belrotec.LogiMaster.Deploy.Probes;
using Belrotec.LogiMaster.Deploy.Probes.Windows;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Tests.Domain;
using Belrotec.LogiMaster.Deploy.Tests.Support;

namespace Belrotec.LogiMaster.Deploy.Tests.Environments;

/// <summary>The rules under the environment jobs: dump tool resolution, install plan defaults, Windows scripts.</summary>
public class EnvironmentRulesTests : DeployTestBase
{
    [Fact]
    public async Task Mysql_dump_runs_in_the_named_container_else_in_one_of_a_mysql_image_else_with_the_host_tool()
    {
        // Seeds a database, a table and the row 42 on the loopback MariaDB. It also creates a user
        // whose password contains a quote, doubled here for SQL, so the dump scripts must quote it
        // correctly to connect.
        LoopbackServers.MariaDb("CREATE OR REPLACE DATABASE lm_env_dump; CREATE TABLE lm_env_dump.orders (id INT); INSERT INTO lm_env_dump.orders VALUES (42);"
            + "CREATE OR REPLACE USER 'lm_env_dump'@'%' IDENTIFIED BY 'it''s'; GRANT ALL ON lm_env_dump.* TO 'lm_env_dump'@'%'");
        // The server names lm-env-mysql as its MySQL container; the rounds below check that this
        // name wins over another container of the same image.
        var server = new ServerEntry { Os = OsFamily.Linux, Channel = ChannelKind.Local, Containers = { [Prerequisite.MySql] = "lm-env-mysql" } };
        var linux = new LinuxPlatform();
        await using var channel = new LocalShellChannel(server, linux, new DeployOptions());
        var context = Context(linux, server, channel);
        var strategy = new MySqlLinuxBackup();
        // Loads the mariadb image from a written archive so the containers below start without
        // pulling anything.
        TestEnvironment.Run("docker", ["load", "-i", LoopbackServers.WriteImage(Path.Combine(Paths.BaseDirectory, "mariadb.tar"), "mariadb:10.11")]);
        var tools = new List<string>();
        try
        {
            // In the first round no container exists, so the host tool is expected. The second
            // round has only lm-env-other, a container of the image but not the named one. The
            // third adds the named one. Containers are not removed between rounds, so the third
            // round proves that the named container is chosen over the other.
            foreach (var container in new[] { null, "lm-env-other", "lm-env-mysql" })
            {
                if (container is not null)
                {
                    // The container only sleeps; what matters is the mysqldump client inside it.
                    TestEnvironment.Run("docker", ["run", "-d", "--name", container, "mariadb:10.11", "sleep", "300"]);
                }

                // Keeps the trimmed stdout of each tool check so the asserts after the loop can
                // compare which tool was chosen in each round.
                tools.Add((await channel.RunAsync(new ShellRequest(strategy.ToolCheckScript(context)))).Stdout.Trim());
                // Inside a container a loopback host means the server's own port 3306, whatever port is mapped.
                var connection = new DatabaseConnection { Host = "127.0.0.1", Port = container is null ? 3306 : 13306, User = "lm_env_dump", Password = "it's", Database = "lm_env_dump" };
                // Each round writes its own file, dump1, dump2 and dump3, because the count is
                // read after the Add above.
                var output = Path.Combine(Paths.BaseDirectory, $"dump{tools.Count}.sql.gz");
                var result = await channel.RunAsync(new ShellRequest(strategy.BackupScript(context, connection, output)));
                Assert.True(result.IsSuccess, result.Stderr);
                // The backup output is gzip-compressed SQL; finding the insert of row 42 in it
                // proves that each round's dump reached the seeded database.
                using var sql = new StreamReader(new GZipStream(File.OpenRead(output), CompressionMode.Decompress));
                Assert.Matches(@"INSERT INTO `orders` VALUES\s*\(42\)", await sql.ReadToEndAsync());
            }
        }
        finally
        {
            // check: false lets cleanup pass even when a container was never created because an
            // earlier round failed.
            TestEnvironment.Run("docker", ["rm", "-f", "lm-env-other", "lm-env-mysql"], check: false);
        }

        // Round one resolved a host mysqldump path. Round two used the only container of the
        // image, and round three switched to the named container once it existed.
        Assert.EndsWith("/mysqldump", tools[0]);
        Assert.Equal(["docker:lm-env-other", "docker:lm-env-mysql"], tools[1..]);
    }

    [Fact]
    public async Task Install_plan_defaults_take_the_saved_values_and_list_the_configured_version_first()
    {
        var projects = Get<IProjectAppService>();
        var project = await projects.CreateAsync(new CreateProjectInput { Code = "env-plan", DisplayName = "Env" });
        // Saved prerequisite values that the plan defaults must pick up; the same list is saved on
        // both servers.
        List<ServerPrerequisiteDto> saved =
        [
            new() { Kind = Prerequisite.PostgreSql, InstallDir = "E:/pg", Port = 5433, Password = "saved" },
            new() { Kind = Prerequisite.DotnetRuntime, InstallDir = "/usr/share/dotnet", Version = "8.0" },
        ];
        // Saves the Windows SSH server first and the Linux local server second, so Servers[0] is
        // Windows and Servers[1] is Linux below. Each call returns the updated project, which is
        // reassigned so the plans see both servers.
        foreach (var (os, channel) in new[] { (OsFamily.Windows, ChannelKind.Ssh), (OsFamily.Linux, ChannelKind.Local) })
        {
            project = await projects.SaveServerAsync(project.Id, new SaveServerInput
            {
                Name = os.ToString(), Os = os, Channel = channel, Host = "127.0.0.1", Port = 22, UserName = "deploy", DeployRoot = os == OsFamily.Windows ? "C:/apps" : "/srv/apps",
                Prerequisites = saved, Containers = { [Prerequisite.PostgreSql] = "pg-main" },
            });
        }

        var prerequisites = Get<IPrerequisiteAppService>();
        // Flattens a plan into a map from option key to default value, plus the package versions
        // in their listed order, so the asserts can check that order.
        async Task<(Dictionary<string, string?> Options, List<string> Versions)> Plan(int server, Prerequisite prerequisite)
        {
            var plan = await prerequisites.GetInstallPlanAsync(project.Id, project.Servers[server].Id, prerequisite);
            return (plan.Options.ToDictionary(o => o.Key, o => o.DefaultValue), plan.Packages.Select(p => p.Version).ToList());
        }

        // For Windows PostgreSQL, the install dir, port and password come from the saved entry;
        // DataDir has no saved value and shows the installer's own default.
        var windows = await Plan(0, Prerequisite.PostgreSql);
        Assert.Equal(("E:/pg", "5433", "saved", "D:/pgdata"),
            (windows.Options["InstallDir"], windows.Options["Port"], windows.Options["Password"], windows.Options["DataDir"]));
        // The saved version 8.0 puts the 8.0.11 package first, ahead of the other catalog
        // versions.
        Assert.Equal(["8.0.11", "10.0.0", "9.0.0"], (await Plan(0, Prerequisite.DotnetRuntime)).Versions);

        // On Linux the PostgreSQL plan offers the saved container pg-main as its ContainerName
        // default, along with the saved port and password.
        var linux = await Plan(1, Prerequisite.PostgreSql);
        Assert.Equal(("pg-main", "5433", "saved"), (linux.Options["ContainerName"], linux.Options["Port"], linux.Options["Password"]));
        // The saved DotnetRuntime install dir /usr/share/dotnet does not become the Linux default,
        // which stays /opt/dotnet.
        Assert.Equal("/opt/dotnet", (await Plan(1, Prerequisite.DotnetRuntime)).Options["InstallDir"]);
    }

    [Fact]
    public async Task Windows_installers_write_scripts_and_files_that_carry_their_options()
    {
        // An empty stdout is enough here, because only the recorded scripts are checked.
        var (scripts, context) = Recording("");
        // Sets where the package and the VC++ redistributable helper were staged; the installer
        // steps read these paths from the context, not from the request.
        context.Set(InstallKeys.RemoteFile, "C:/apps/shop/_staging/setup.exe");
        context.Set(InstallKeys.HelperRemote(PostgreSqlEdbInstaller.VcRedistCatalogId), "C:/apps/shop/_staging/VC_redist.x64.exe");

        // Builds one installer's steps and executes them in order against the recording channel,
        // then returns every recorded script and upload joined by newlines. Clearing the list
        // first keeps each installer's output separate.
        async Task<string> Run(IPrerequisiteInstaller installer, PackageCatalogEntry package, Dictionary<string, string> options)
        {
            scripts.Clear();
            foreach (var step in installer.BuildSteps(new InstallRequest(installer.Prerequisite, package, options), context))
            {
                await step.ExecuteAsync(context, new Progress<CommandOutput>(), default);
            }

            return string.Join("\n", scripts);
        }

        // The single quote in the password must come out doubled inside a PowerShell single-quoted
        // argument, and the forward-slash paths must reach the scripts with backslashes.
        var postgres = await Run(new PostgreSqlEdbInstaller(), new(),
            new() { ["Password"] = "p'w", ["Port"] = "5433", ["InstallDir"] = "E:/pg16", ["DataDir"] = "E:/pgdata" });
        Assert.All(new[] { @"-FilePath 'C:\apps\shop\_staging\VC_redist.x64.exe'", "'--superpassword','p''w'", "'--serverport','5433'",
            @"'--prefix','E:\pg16'", @"'--datadir','E:\pgdata'", @"Join-Path 'E:\pgdata' 'pg_hba.conf'", "-LocalPort 5433" }, s => Assert.Contains(s, postgres));

        // The MySQL password mixes a quote, a backslash, a double quote and a dollar sign so that
        // each quoting layer is exercised. The trailing slash on InstallDir must be dropped from
        // basedir.
        var mysql = await Run(new MySqlZipInstaller(), new(), new()
        {
            ["Password"] = @"p'w\""$x", ["Port"] = "3307", ["InstallDir"] = "E:/mysql/", ["DataDir"] = "E:/mydata", ["LowerCaseTableNames"] = "2", ["OpenFirewall"] = "false",
        });
        // my.ini is uploaded as text with CRLF lines. The IDENTIFIED BY literal is escaped for SQL
        // and then placed in a PowerShell single-quoted string, so its quotes double twice over.
        // MYSQL_PWD carries only the PowerShell doubling.
        Assert.All(new[] { "E:/mysql/my.ini <- [mysqld]\r\nbasedir=E:/mysql\r\ndatadir=E:/mydata\r\nport=3307\r\n", "lower_case_table_names=2\r\n",
            @"-xf 'C:\apps\shop\_staging\setup.exe'", @"--defaults-file='E:\mysql\my.ini' --initialize-insecure", @"IDENTIFIED BY ''p''''w\\\\\""$x''", @"$env:MYSQL_PWD = 'p''w\""$x'", "--port=3307" },
            s => Assert.Contains(s, mysql));
        // With OpenFirewall set to false, no firewall rule may appear, unlike the PostgreSQL run,
        // where -LocalPort shows one.
        Assert.DoesNotContain("Firewall", mysql);

        // The Redis options land in redis.service.conf, the service is installed from that file,
        // and its port is opened in the firewall.
        var redis = await Run(new RedisWindowsInstaller(), new(), new() { ["Password"] = "s3cret", ["Port"] = "6380", ["InstallDir"] = "E:/Redis", ["MaxMemory"] = "1gb" });
        Assert.All(new[] { "E:/Redis/redis.service.conf <- bind 0.0.0.0\r\nport 6380\r\nrequirepass s3cret\r\nmaxmemory 1gb\r\n",
            @"--service-install 'E:\Redis\redis.service.conf'", "-LocalPort 6380" }, s => Assert.Contains(s, redis));

        // The .NET installer takes no options. The package version 9.0.0 drives the check for an
        // installed 9.x runtime, and the script checks the installer's exit code against the list
        // 0, 1641, 3010.
        var dotnet = await Run(new DotnetRuntimeWindowsInstaller(), new() { Version = "9.0.0", Helpers = [PostgreSqlEdbInstaller.VcRedistCatalogId] }, new());
        Assert.All(new[] { @"'^Microsoft\.NETCore\.App 9\.'", @"-FilePath 'C:\apps\shop\_staging\setup.exe' -ArgumentList @('/install','/quiet','/norestart')", "@(0,1641,3010)" },
            s => Assert.Contains(s, dotnet));
    }

    [Fact]
    public async Task Windows_probes_look_where_the_installers_put_things_and_read_the_state_they_print()
    {
        // The probe parses a pipe-separated FOUND line of KEY=value fields and takes the version
        // from the end of the VERSION text, here 16.4.
        const string found = @"FOUND|SERVICE=postgresql-x64-16|STATE=Running|EXE=E:\pg16\bin\pg_ctl.exe|VERSION=pg_ctl (PostgreSQL) 16.4";
        var (scripts, context) = Recording(found);
        var installed = await new PostgreSqlWindowsProbe().ProbeAsync(context, default);
        Assert.Equal((ProbeStatus.Installed, "16.4", @"E:\pg16\bin\pg_ctl.exe"), (installed.Status, installed.Version, installed.InstallPath));
        Assert.Contains("Win32_Service -Filter \"Name LIKE 'postgresql%'\"", scripts[0]);
        // The same line with the service Stopped gives Error instead of Installed.
        Assert.Equal(ProbeStatus.Error, (await new PostgreSqlWindowsProbe().ProbeAsync(Recording(found.Replace("Running", "Stopped")).Context, default)).Status);

        (scripts, context) = Recording(@"Microsoft.AspNetCore.App 9.0.4 [C:\Program Files\dotnet\shared\Microsoft.AspNetCore.App]");
        var runtime = await new DotnetRuntimeWindowsProbe().ProbeAsync(context, default);
        Assert.Equal((ProbeStatus.Installed, "9.0.4"), (runtime.Status, runtime.Version));
        Assert.StartsWith(@"if (Test-Path -LiteralPath 'C:\Program Files\dotnet\dotnet.exe')", scripts[0]);
        // A MISSING answer maps to ProbeStatus.Missing.
        Assert.Equal(ProbeStatus.Missing, (await new DotnetRuntimeWindowsProbe().ProbeAsync(Recording("MISSING").Context, default)).Status);
    }

    /// <summary>A Windows server whose channel records each script (and "path &lt;- text" of each text upload) and answers <paramref name="stdout"/>.</summary>
    private static (List<string> Scripts, CommandContext Context) Recording(string stdout)
    {
        // Fake.Of routes every interface call to this lambda by method name and arguments.
        // RunAsync records its script, and any other call is recorded as an upload, with the text
        // as the first argument and the path as the second.
        var scripts = new List<string>();
        var channel = RulesTests.Fake.Of<IShellChannel>((method, args) =>
        {
            scripts.Add(method == "RunAsync" ? ((ShellRequest)args[0]!).Script : $"{args[1]} <- {args[0]}");
            // Every script succeeds with exit code 0 and the same stdout; other calls complete at
            // once.
            return method == "RunAsync" ? Task.FromResult(new ShellResult(0, stdout, "", TimeSpan.Zero)) : Task.CompletedTask;
        });
        var windows = new WindowsPlatform();
        return (scripts, Context(windows, new ServerEntry { Os = OsFamily.Windows }, channel));
    }

    /// <summary>
    /// Builds the context every strategy needs: a project named shop holding only this server, and
    /// a layout rooted at C:/apps on Windows and /srv/apps otherwise, which matches the staging
    /// paths used above.
    /// </summary>
    private static CommandContext Context(IPlatform platform, ServerEntry server, IShellChannel channel) => new()
    {
        Channel = channel, Platform = platform, Project = new Project(Guid.NewGuid(), "shop", "Shop") { Servers = [server] }, Server = server,
        Layout = RemoteLayout.Create(platform, platform.Family == OsFamily.Windows ? "C:/apps" : "/srv/apps", "shop"), RunId = "test", Operator = "tester",
    };
}
