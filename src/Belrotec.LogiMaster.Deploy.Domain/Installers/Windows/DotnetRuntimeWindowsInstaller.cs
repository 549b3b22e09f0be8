using System;
using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Installers.Windows;

/// <summary>
/// The .NET runtime installer for Windows. Helpers listed in the package's `Helpers` are installed first, in declared
/// order, each skipped when `dotnet --list-runtimes` already reports a runtime of the package's major version; then the
/// runtime installer runs with the package's arguments and success exit codes, or quiet defaults.
/// </summary>
[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class DotnetRuntimeWindowsInstaller : IPrerequisiteInstaller, ITransientDependency
{
    /// <summary>
    /// Used for every helper, and for the runtime installer when the package supplies no arguments.
    /// </summary>
    private static readonly List<string> DefaultArgs = new() { "/install", "/quiet", "/norestart" };
    /// <summary>
    /// Accepted as success for every helper, and for the runtime installer when the package lists
    /// no success exit codes.
    /// </summary>
    private static readonly List<int> DefaultExitCodes = new() { 0, 1641, 3010 };

    public Prerequisite Prerequisite => Prerequisite.DotnetRuntime;
    public OsFamily Family => OsFamily.Windows;

    public IReadOnlyList<IDeployCommand> BuildSteps(InstallRequest request, CommandContext context)
    {
        // The `.` after the major has to match, or major 9 would also match a 90.x runtime.
        _ = Version.TryParse(request.Package.Version, out var v);
        // A missing or unparsable version gives major 0, so a helper is then skipped only when a
        // 0.x runtime is reported.
        var major = v?.Major ?? 0;
        var list = new List<IDeployCommand>();
        // One step per helper, in declared order, all ahead of the runtime installer. An empty
        // Helpers list adds none.
        foreach (var helperId in request.Package.Helpers)
        {
            list.Add(new ScriptCommand(
                $"InstallHelper:{helperId}",
                c =>
                {
                    // The helper's remote path is stored under its own key, separate from the main installer's.
                    var dotnet = WinScript.Q(c, c.Platform.DotnetExecutable(c.Server));
                    // The presence check runs on the target each time, so a retry or re-run skips
                    // a helper once a matching runtime exists.
                    return $"$dotnet = {dotnet}; " +
                           $"if ((Test-Path -LiteralPath $dotnet) -and ((& $dotnet --list-runtimes 2>$null) -match '^Microsoft\\.NETCore\\.App {major}\\.')) {{ Write-Output 'dotnet host {major}.x present'; exit 0 }}; " +
                           WinScript.RunInstaller(c, c.Require<string>(InstallKeys.HelperRemote(helperId)),
                               DefaultArgs, DefaultExitCodes);
                },
                TimeSpan.FromMinutes(15)));
        }

        // Package arguments and exit codes replace the defaults as a whole and are never merged
        // with them.
        list.Add(new ScriptCommand(
            "RunRuntimeInstaller",
            c => WinScript.RunInstaller(c, c.Require<string>(InstallKeys.RemoteFile),
                request.Package.Args.Count > 0 ? request.Package.Args : DefaultArgs,
                request.Package.SuccessExitCodes.Count > 0 ? request.Package.SuccessExitCodes : DefaultExitCodes),
            TimeSpan.FromMinutes(15)));
        return list;
    }

    public IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } = Array.Empty<InstallOptionSpec>();
}
