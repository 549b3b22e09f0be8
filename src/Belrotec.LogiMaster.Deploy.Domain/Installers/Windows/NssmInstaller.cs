/*
 * Installs nssm on a Windows target as a single command: the downloaded bundle is unpacked on the
 * local machine to get the executable, the nssm folder under the target's tools directory is
 * created, and the executable is uploaded to the layout's nssm path. No install options are read,
 * so BuildSteps always returns the same one step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Installers.Windows;

/// <summary>
/// nssm, the Windows service wrapper: the executable is extracted from the downloaded bundle and uploaded to the
/// target's tools directory.
/// </summary>
[ExposeServices(typeof(IPrerequisiteInstaller), IncludeSelf = true)]
public class NssmInstaller : IPrerequisiteInstaller, ITransientDependency
{
    public Prerequisite Prerequisite => Prerequisite.Nssm;
    public OsFamily Family => OsFamily.Windows;

    public IReadOnlyList<IDeployCommand> BuildSteps(InstallRequest request, CommandContext context) => new IDeployCommand[]
    {
        new NssmUploadCommand(),
    };

    public IReadOnlyList<InstallOptionSpec> OptionSpecs { get; } = Array.Empty<InstallOptionSpec>();

    private sealed class NssmUploadCommand : DeployCommandBase
    {
        public override string Name => "InstallNssm";

        public override async System.Threading.Tasks.Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, System.Threading.CancellationToken cancellationToken)
        {
            // The local file is the downloaded bundle; pull out the executable first.
            var downloaded = context.Require<string>(InstallKeys.LocalFile);
            // Extraction happens locally, into a fixed folder under the system temp path, because
            // only the bare executable is sent to the target.
            var local = NssmPackageHelper.ExtractExecutable(downloaded, Path.Combine(Path.GetTempPath(), "logimaster-deploy", "nssm"));
            // The remote folder is created before the upload so the destination directory exists
            // when the channel writes the file.
            await RunScriptAsync(context,
                context.Platform.MkdirScript(context.Platform.Join(context.Layout.ToolsDir, "nssm")),
                progress, cancellationToken, null, false, true);
            await context.Channel.UploadAsync(local, context.Layout.NssmExecutable, null, cancellationToken);
            // Reports the remote path that was uploaded.
            progress.Report(CommandOutput.Info($"已上传 {context.Layout.NssmExecutable}", Name));
        }
    }
}
