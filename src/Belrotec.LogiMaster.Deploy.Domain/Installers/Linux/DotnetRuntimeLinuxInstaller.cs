using System;
using System.Collections.Generic;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Installers.Linux;

/// <summary>
/// .NET runtime tarball for Linux: extract into the install directory (default `/opt/dotnet`), point the
/// `/usr/bin/dotnet` symlink at it and export `DOTNET_ROOT` via `/etc/profile.d/dotnet.sh`.
///
/// .NET needs the system ICU library at runtime unless invariant globalization is enabled, so `libicu` is ensured first
/// through whichever package manager is available; the step fails with a distinct exit code when no package manager is
/// found or the library is still missing afterwards.
/// </summary>
[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class DotnetRuntimeLinuxInstaller : IPrerequisiteInstaller, ITransientDependency
{
    /// <summary>
    /// Exit code 3 means no package manager was found, and 4 means libicu is still missing after
    /// installing. The apt branch picks the highest-numbered libicuNN package through sort -V, for
    /// example libicu72 over libicu70. ldconfig runs before the final check so that a newly
    /// installed library shows up in the cache.
    /// </summary>
    public const string EnsureLibIcuScript =
        "if ldconfig -p 2>/dev/null | grep libicuuc >/dev/null; then echo 'libicu present'; exit 0; fi\n" +
        "echo 'installing libicu'\n" +
        "if command -v dnf >/dev/null 2>&1; then dnf install -y libicu\n" +
        "elif command -v yum >/dev/null 2>&1; then yum install -y libicu\n" +
        "elif command -v apt-get >/dev/null 2>&1; then apt-get update -qq && pkg=$(apt-cache search --names-only '^libicu[0-9]+$' | awk '{print $1}' | sort -V | tail -n1) && apt-get install -y \"$pkg\"\n" +
        "elif command -v zypper >/dev/null 2>&1; then zypper --non-interactive install libicu\n" +
        "else echo 'no package manager found' >&2; exit 3\n" +
        "fi\n" +
        "ldconfig 2>/dev/null || true\n" +
        "ldconfig -p | grep libicuuc >/dev/null || { echo 'libicu still missing: install it manually (offline: copy the distro package)' >&2; exit 4; }";

    public Prerequisite Prerequisite => Prerequisite.DotnetRuntime;
    public OsFamily Family => OsFamily.Linux;

    public IReadOnlyList<IDeployCommand> BuildSteps(InstallRequest request, CommandContext context) => new IDeployCommand[]
    {
        new ScriptCommand("EnsureLibIcu", _ => EnsureLibIcuScript, TimeSpan.FromMinutes(10)),
        new ScriptCommand("ExtractRuntime",
            c =>
            {
                string Q(string value) => c.Platform.Quote(value);
                // The InstallDir option comes first, then the directory recorded for the server,
                // then /opt/dotnet. A trailing slash is trimmed, so "/opt/dotnet/" becomes
                // "/opt/dotnet".
                var installDir = request.Option("InstallDir",
                    c.Server.GetPrerequisite(Prerequisite.DotnetRuntime).InstallDir ?? "/opt/dotnet").TrimEnd('/');
                // The commands are chained with &&, so the first failure stops the rest, and
                // --list-runtimes at the end confirms the extracted host runs. The printf format
                // is single-quoted, so $PATH and $DOTNET_ROOT are written literally and expand at
                // login.
                var dotnet = installDir + "/dotnet";
                // The profile.d file and the symlink are overwritten, so re-running is harmless.
                return $"mkdir -p {Q(installDir)} && tar -xzf {Q(c.Require<string>(InstallKeys.RemoteFile))} -C {Q(installDir)} && " +
                       $"ln -sfn {Q(dotnet)} {Q("/usr/bin/dotnet")} && " +
                       $"printf 'export DOTNET_ROOT=%s\\nexport PATH=$PATH:$DOTNET_ROOT\\n' {Q(installDir)} > /etc/profile.d/dotnet.sh && chmod 644 /etc/profile.d/dotnet.sh && {Q(dotnet)} --list-runtimes";
            }, TimeSpan.FromMinutes(10)),
    };

    /// <summary>
    /// The declared default is /opt/dotnet, but BuildSteps prefers the directory recorded for the
    /// server when the option is absent.
    /// </summary>
    public IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } = new[]
    {
        new InstallOptionSpec("InstallDir", "Install.InstallDir", "/opt/dotnet"),
    };
}
