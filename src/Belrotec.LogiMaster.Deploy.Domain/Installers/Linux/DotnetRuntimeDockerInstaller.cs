using System;
using System.Collections.Generic;
using System.Linq;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Installers.Linux;

/// <summary>
/// .NET runtime container image shipped as a `docker save` archive. `docker load` imports it into the local image
/// store, then the image tag from the catalog entry's first argument is inspected to confirm it is present.
/// </summary>
[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class DotnetRuntimeDockerInstaller : IPrerequisiteInstaller, ITransientDependency
{
    public Prerequisite Prerequisite => Prerequisite.DotnetRuntime;
    public OsFamily Family => OsFamily.Linux;
    public ServiceHostKind? ServiceHost => ServiceHostKind.Docker;

    public IReadOnlyList<IDeployCommand> BuildSteps(InstallRequest request, CommandContext context)
    {
        // The first argument is read as the image tag, not as an installer argument. If it is
        // missing, building the steps fails before anything runs on the target.
        var image = request.Package.Args.FirstOrDefault()
                    ?? throw new InvalidOperationException("Catalog entry has no image tag in args[0]");
        return new IDeployCommand[]
        {
            new ScriptCommand("DockerLoad",
                c =>
                {
                    string Q(string value) => c.Platform.Quote(value);
                    // The doubled braces render as '{{.Id}}'. As the last command, the inspect
                    // fails when the loaded archive did not provide this tag.
                    return $"docker load -i {Q(c.Require<string>(InstallKeys.RemoteFile))}\n" +
                           $"docker image inspect --format '{{{{.Id}}}}' {Q(image)}";
                }, TimeSpan.FromMinutes(10)),
        };
    }

    public IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } = Array.Empty<InstallOptionSpec>();
}
