using Belrotec.LogiMaster.Deploy.Deployments;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.Tests.Support;

namespace Belrotec.LogiMaster.Deploy.Tests.Deployments;

/// <summary>
/// A project with one API component (the test app) on a free loopback port and one server set up as
/// a user would: Local channel to this machine (or <see cref="ConfigureServer"/>), DeployRoot a
/// temporary folder, the DotnetRuntime prerequisite naming this machine's runtime. Each test gets its
/// own project code, since the units go to the real /etc/systemd/system; afterwards each component's
/// service is stopped through the app and its unit file removed.
/// </summary>
public abstract class DeployScenarioBase : DeployTestBase
{
    private readonly List<string> _roots = new();

    protected ProjectDto Project { get; private set; } = null!;
    protected Guid ServerId { get; private set; }
    protected ComponentDto Api => Project.Components.Single(c => c.Name == "api");
    protected int Port { get; } = TestEnvironment.FreePort();
    protected string Code { get; }
    protected string DeployRoot { get; private set; } = null!;

    /// <summary>The component folder on the server: DeployRoot/code/api.</summary>
    protected string ApiRoot => Path.Combine(DeployRoot, Code, "api");

    protected DeployScenarioBase(string code) => Code = code + Guid.NewGuid().ToString("N")[..6];

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        var projects = Get<IProjectAppService>();
        Project = await projects.CreateAsync(new CreateProjectInput { Code = Code, DisplayName = Code });
        Project = await projects.SaveComponentAsync(Project.Id, new SaveComponentInput
        {
            Name = "api", Kind = ComponentKind.HttpApiHost, Urls = $"http://127.0.0.1:{Port}", HealthPath = "/health-status", Order = 20,
        });
        var server = new SaveServerInput
        {
            Name = "this machine", Os = OsFamily.Linux, Channel = ChannelKind.Local, Host = "127.0.0.1",
            DeployRoot = NewFolder(), UseSudo = false,
            Prerequisites = { new ServerPrerequisiteDto { Kind = Prerequisite.DotnetRuntime, InstallDir = "/usr/share/dotnet", Version = "10.0" } },
        };
        ConfigureServer(server);
        DeployRoot = server.DeployRoot;
        Project = await projects.SaveServerAsync(Project.Id, server);
        ServerId = Project.Servers.Single().Id;
    }

    protected virtual void ConfigureServer(SaveServerInput server)
    {
    }

    protected string NewFolder()
    {
        var folder = Directory.CreateTempSubdirectory("lm-deploy-").FullName;
        _roots.Add(folder);
        return folder;
    }

    /// <summary>
    /// Zips the test app dated <paramref name="stamp"/> under <paramref name="folders"/> and deploys it
    /// as the deploy tab does: analysed first, the parts with a suggested component mapped to it.
    /// </summary>
    protected async Task<DeployResultDto> DeployAsync(DateTime stamp, params string[] folders)
    {
        var zip = TestAppPackage.CreateZip(Path.Combine(NewFolder(), $"{Code}-{stamp:yyyyMMddHHmmss}.zip"), stamp, folders);
        var analysis = await Get<IPackageAppService>().AnalyzeAsync(Project.Id, new AnalyzePackageInput { Paths = [zip] });
        return await Get<IDeploymentAppService>().DeployAsync(Project.Id, ServerId, new DeployInput
        {
            Paths = [zip],
            Mappings = analysis.Components.Where(c => c.SuggestedComponentId is not null)
                .Select(c => new DeployMappingDto { RelativeDir = c.RelativeDir, ComponentId = c.SuggestedComponentId!.Value }).ToList(),
        });
    }

    /// <summary><see cref="DeployAsync"/> that must succeed; returns the stamp.</summary>
    protected async Task<string> DeployOkAsync(DateTime stamp, params string[] folders)
    {
        var result = await DeployAsync(stamp, folders);
        Assert.True(result.IsSuccess, $"{result.FailedStep}: {result.Error}\n{(result.RunLogFile is null ? null : File.ReadAllText(result.RunLogFile))}");
        return result.Stamp!;
    }

    /// <summary>GET of the app's health path on <paramref name="port"/> (api's by default); null when nothing answers.</summary>
    protected async Task<string?> HealthAsync(int? port = null)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        try
        {
            return await http.GetStringAsync($"http://127.0.0.1:{port ?? Port}/health-status");
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary><see cref="HealthAsync"/> until something answers, for up to 10 seconds.</summary>
    protected async Task<string?> WaitForHealthAsync(int? port = null)
    {
        for (var i = 0; i < 50; i++)
        {
            if (await HealthAsync(port) is { } answer)
            {
                return answer;
            }

            await Task.Delay(200);
        }

        return null;
    }

    public override async Task DisposeAsync()
    {
        // Stopped through the app, over the channel that started it.
        foreach (var component in (await Get<IProjectAppService>().GetAsync(Project.Id)).Components)
        {
            var unitFile = $"/etc/systemd/system/{Code.ToLowerInvariant()}-{component.Name}.service";
            if (File.Exists(unitFile))
            {
                await Get<IServiceControlAppService>().ControlAsync(Project.Id, ServerId, component.Id, ServiceOperation.Stop);
                File.Delete(unitFile);
            }
        }

        foreach (var root in _roots)
        {
            Directory.Delete(root, true);
        }

        await base.DisposeAsync();
    }
}
