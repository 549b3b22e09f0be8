using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Platforms;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>
/// Everything a service manager needs to register one service via a service host (<see cref="ServiceHostKind"/>). Built by
/// <see cref="ServiceDefinitionFactory.Create"/> from the server context and the component; each <see cref="IServiceManager"/> turns
/// this record into its own host's service definition.
/// </summary>
public sealed record ServiceDefinition(
    string ServiceName,
    string DisplayName,
    string Description,
    string WorkingDirectory,
    string DotnetPath,
    string EntryDll,
    string Urls,
    IReadOnlyDictionary<string, string> ExtraEnvironment,
    string StdoutLogPath,
    string StderrLogPath,
    int RestartDelaySeconds = 25,
    string? RunAsUser = null,
    string? ComponentName = null)
{
    /// <summary>The entry dll's command-line arguments; the environment is always <c>Production</c>.</summary>
    public string Arguments => $"{EntryDll} --urls={Urls} --environment=Production";
}

/// <summary>
/// Derives a <see cref="ServiceDefinition"/> from a server context. A container host runs plain <c>dotnet</c>; every other
/// host uses the platform's dotnet executable. A native Linux host gets globalization invariant mode when ICU is known to be missing,
/// and <c>DOTNET_ROOT</c> when the host's .NET folder is known — a container host sets neither.
/// </summary>
public static class ServiceDefinitionFactory
{
    public static ServiceDefinition Create(
        CommandContext context,
        ComponentDefinition component,
        string entryDll)
    {
        var layout = context.Layout;
        var workingDirectory = layout.CurrentDir(component.Name);
        var urls = context.Server.EffectiveUrls(component);
        var linux = context.Platform.Family == OsFamily.Linux;
        var docker = context.Server.EffectiveServiceHost == ServiceHostKind.Docker;
        Dictionary<string, string> extraEnvironment = [];
        // Only an explicit false turns on invariant mode; null (unknown) or true leaves the
        // variable unset.
        if (linux && !docker && context.Get<bool?>("HasLibIcu") == false)
        {
            extraEnvironment["DOTNET_SYSTEM_GLOBALIZATION_INVARIANT"] = "1";
        }
        // A container host sets no DOTNET_ROOT. A native host whose .NET folder is unknown (null)
        // gets none either.
        if (linux && !docker)
        {
            var dotnetRoot = LinuxPlatform.DotnetRoot(context.Server);
            if (dotnetRoot is not null)
            {
                extraEnvironment["DOTNET_ROOT"] = dotnetRoot;
            }
        }
        // RestartDelaySeconds is not passed, so every definition built here keeps the default 25
        // seconds.
        return new ServiceDefinition(
            ServiceName: component.ServiceName ?? $"{context.Project.Code}-{component.Name}",
            DisplayName: $"LogiMaster {context.Project.DisplayName} {component.Name}",
            Description: $"LogiMaster {context.Project.Code}/{component.Name}",
            WorkingDirectory: workingDirectory,
            DotnetPath: docker ? "dotnet" : context.Platform.DotnetExecutable(context.Server),
            EntryDll: entryDll,
            Urls: urls,
            ExtraEnvironment: extraEnvironment,
            StdoutLogPath: context.Platform.Join(layout.ServiceLogDir(component.Name), "stdout.log"),
            StderrLogPath: context.Platform.Join(layout.ServiceLogDir(component.Name), "stderr.log"),
            RunAsUser: linux ? context.Server.RunAsUser : null,
            ComponentName: component.Name);
    }
}
