/*
 * Copies backup files from the target host into the project's local backups directory, one file at
 * a time. Each copy is checked against a SHA-256 computed on the target. On a mismatch the local
 * copy is deleted and the remaining files are not downloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.Commands.Backup;

/// <summary>从目标服务器把备份文件拉回本机：先 DownloadAsync，再用目标端 sha256 校验一致（传错立刻报错）。结果写入 Backup:LocalFiles。</summary>
public class DownloadBackupCommand : DeployCommandBase
{
    private readonly LocalPaths _paths;
    private readonly string? _remoteFile;

    public DownloadBackupCommand(LocalPaths paths, string? remoteFile = null)
    {
        _paths = paths;
        _remoteFile = remoteFile;
    }

    public override string Name => "DownloadBackup";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // With no explicit file, the list comes from earlier backup steps through the context.
        var targets = _remoteFile != null ? new List<string> { _remoteFile } : BackupSteps.Files(context);
        var localDir = _paths.ProjectBackupsDirectory(context.Project.Code);
        Directory.CreateDirectory(localDir);
        var locals = BackupSteps.LocalFiles(context);
        foreach (var remote in targets)
        {
            // Only the file name is kept, so every copy lands directly in localDir.
            var local = Path.Combine(localDir, Path.GetFileName(remote));
            var lastPercent = -1d;
            // 按 10% 粒度回报下载进度。
            var progressSink = new Progress<TransferProgress>(p =>
            {
                // Starting from -1, a 12.5% update is reported (13.5 ≥ 10) and 20% is skipped
                // (7.5). Then 22.5% is reported, and 100% is always reported.
                if (p.Percent - lastPercent >= 10 || p.Percent >= 100)
                {
                    lastPercent = p.Percent;
                    progress.Report(CommandOutput.Info($"下载 {Path.GetFileName(remote)} {p.Percent:F0}%", Name));
                }
            });
            await context.Channel.DownloadAsync(remote, local, progressSink, cancellationToken);
            // 传完校验：目标端 sha256 要和本地一致，传错立刻报错。
            var remoteHash = (await RunScriptAsync(context, context.Platform.Sha256Script(remote), progress, cancellationToken, null, false, true)).Stdout.Trim();
            var localHash = PackageAnalyzer.Sha256Of(local);
            if (!remoteHash.Equals(localHash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(local);
                throw new PackageChecksumMismatchException(Path.GetFileName(remote));
            }
            locals.Add(local);
            progress.Report(CommandOutput.Info($"已下载到 {local}", Name));
        }
        // This is reached only once every file has passed its checksum.
        context.Set(BackupKeys.LocalFiles, locals);
    }
}
