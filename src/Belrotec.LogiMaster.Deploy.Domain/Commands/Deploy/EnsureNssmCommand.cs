/*
 * Makes sure nssm is on a Windows target. The nssm probe runs first and ends the step when it
 * reports Installed. Otherwise a nssm.exe is taken from the local packages directory, or extracted
 * from a nssm-*.zip there. Only when both are absent is the package catalog's entry downloaded and
 * extracted. The chosen executable is then uploaded to the layout's NssmExecutable path, after the
 * tools/nssm directory has been created.
 */
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Commands.Install;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Belrotec.LogiMaster.Deploy.Probes;

namespace Belrotec.LogiMaster.Deploy.Commands.Deploy;

/// <summary>
/// 远端缺 nssm 就从本地（或安装包对照表）取来上传。
/// </summary>
public class EnsureNssmCommand(
    LocalPaths paths,
    IPrerequisiteRegistry registry,
    IPackageCatalog catalog,
    IPackageDownloader downloader) : DeployCommandBase
{
    public override string Name => "EnsureNssm";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // The probe is always asked for the Windows variant, whatever platform the server reports.
        var probe = await registry.GetProbe(Prerequisite.Nssm, OsFamily.Windows)
            .ProbeAsync(context, cancellationToken);
        if (probe.Status == ProbeStatus.Installed)
        {
            progress.Report(CommandOutput.Info($"nssm {probe.Version} 已就位", Name));
            return;
        }

        // The download is attempted only when FindLocalNssm returns null.
        var local = FindLocalNssm() ?? await DownloadNssmAsync(progress, cancellationToken);

        // The tools/nssm directory is created first so the upload target's parent exists.
        await RunScriptAsync(
            context,
            context.Platform.MkdirScript(context.Platform.Join(context.Layout.ToolsDir, "nssm")),
            progress, cancellationToken, null, false);
        await context.Channel.UploadAsync(local, context.Layout.NssmExecutable, null, cancellationToken);
        progress.Report(CommandOutput.Info($"已上传 nssm.exe → {context.Layout.NssmExecutable}", Name));
    }

    /// <summary>本地没有时按对照表下载；离线环境靠操作者预先放进 packages。</summary>
    private async Task<string> DownloadNssmAsync(IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Only the first x64 Windows entry in the catalog is used; with none the step fails at
        // once.
        var entry = catalog.For(Prerequisite.Nssm, OsFamily.Windows, "x64").FirstOrDefault();
        if (entry is null)
        {
            throw new PrerequisiteInstallFailedException(Prerequisite.Nssm,
                $"本地 {paths.PackagesDirectory} 下没有 nssm.exe 或 nssm-*.zip，安装包对照表里也没有 Nssm 条目");
        }

        progress.Report(CommandOutput.Info($"本地没有 nssm，从对照表下载 {entry.FileName}", Name));
        string file;
        try
        {
            file = await downloader.EnsureLocalAsync(entry, progress, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new PrerequisiteInstallFailedException(Prerequisite.Nssm,
                $"下载 {entry.Url} 失败（{ex.Message}）。离线环境请把 {entry.FileName} 或 nssm.exe 放到 {paths.PackagesDirectory} 后重试");
        }

        // The downloaded archive is unpacked into packages/nssm, the same folder a local zip is
        // extracted to.
        return NssmPackageHelper.ExtractExecutable(file, Path.Combine(paths.PackagesDirectory, "nssm"));
    }

    /// <summary>优先取 win64 目录下的 nssm.exe，其次解开 nssm-*.zip。</summary>
    private string? FindLocalNssm()
    {
        if (!Directory.Exists(paths.PackagesDirectory))
        {
            return null;
        }

        // Searches all subdirectories; ordering the boolean descending puts paths containing
        // win64, in any case, ahead of the rest, so a win64 copy beats a win32 one.
        var exe = Directory.EnumerateFiles(paths.PackagesDirectory, "nssm.exe", SearchOption.AllDirectories)
            .OrderByDescending(p => p.Contains("win64", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
        if (exe is not null)
        {
            return exe;
        }

        // Zips are searched only at the top level, and the highest name in descending string order
        // wins, e.g. nssm-2.24.zip over nssm-2.23.zip.
        var zip = Directory.EnumerateFiles(paths.PackagesDirectory, "nssm-*.zip")
            .OrderByDescending(p => p)
            .FirstOrDefault();
        return zip is null
            ? null
            : NssmPackageHelper.ExtractExecutable(zip, Path.Combine(paths.PackagesDirectory, "nssm"));
    }
}
