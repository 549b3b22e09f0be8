/*
 * Install-pipeline commands, each a DeployCommandBase executed against a shared CommandContext
 * whose keyed items carry data from one step to the next. DownloadPackageCommand caches the
 * package and its helper artifacts locally and stores their paths under InstallKeys.
 * UploadToStagingCommand reads those keys with Require, so it must run after the download, and
 * records the remote staged paths. CleanupStagingCommand later deletes whatever those remote keys
 * point to, and VerifyPrerequisiteCommand polls a probe until the component reports Installed. The
 * remaining commands build shell or PowerShell text and run it through RunScriptAsync, and
 * NssmPackageHelper pulls nssm.exe out of a release zip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Installers;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Packages.Catalog;
using Belrotec.LogiMaster.Deploy.Probes;

namespace Belrotec.LogiMaster.Deploy.Commands.Install;

/// <summary>Runs an OS-appropriate script generated from the command context.</summary>
public class ScriptCommand : DeployCommandBase
{
    /// <summary>
    /// The script is built from the context at execution time rather than at construction, so it
    /// can use values that earlier commands stored in the context.
    /// </summary>
    private readonly Func<CommandContext, string> _script;
    private readonly TimeSpan? _timeout;
    private readonly bool _useElevation;

    public ScriptCommand(string name, Func<CommandContext, string> script, TimeSpan? timeout = null, bool useElevation = true)
    {
        Name = name;
        _script = script;
        _timeout = timeout;
        _useElevation = useElevation;
    }

    public override string Name { get; }

    public override Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
        => RunScriptAsync(context, _script(context), progress, cancellationToken, _timeout, _useElevation);
}

/// <summary>
/// Writes a small text file (nssm-service.env, systemd drop-in) without going through shell
/// quoting of its content. Windows: uploaded straight. Linux: uploaded to the staging directory,
/// then `install`ed into place with the requested mode and the staged copy removed.
/// </summary>
public class WriteRemoteTextCommand : DeployCommandBase
{
    private readonly string _remotePath;
    private readonly Func<CommandContext, string> _content;
    /// <summary>
    /// Octal permission string passed to `install -m` on Linux; the Windows branch ignores it.
    /// </summary>
    private readonly string _mode;

    public WriteRemoteTextCommand(string name, string remotePath, Func<CommandContext, string> content, string mode = "644")
    {
        Name = name;
        _remotePath = remotePath;
        _content = content;
        _mode = mode;
    }

    public override string Name { get; }

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // On Windows the content is uploaded directly to its final path, with no staging and no
        // mode applied.
        if (context.Platform.Family == OsFamily.Windows)
        {
            await context.Channel.UploadTextAsync(_content(context), _remotePath, cancellationToken);
            return;
        }

        // The staged name is the target's file name plus a dot and the first six hex characters of
        // a new GUID, e.g. "nssm-service.env.3f9a1c", so two writes of the same target do not
        // share a staging file.
        var staging = context.Platform.Join(context.Layout.StagingDir,
            Path.GetFileName(_remotePath) + "." + Guid.NewGuid().ToString("N")[..6]);
        await context.Channel.UploadTextAsync(_content(context), staging, cancellationToken);
        Func<string, string> q = context.Platform.Quote;
        // `install` copies the file with the mode and runs elevated; because of `&&`, the staged
        // copy is removed only when install succeeds.
        await RunScriptAsync(context, $"install -m {_mode} {q(staging)} {q(_remotePath)} && rm -f {q(staging)}",
            progress, cancellationToken, useElevation: true);
    }
}

/// <summary>Downloads every artifact a component's installer needs (package + helpers) to the local cache.</summary>
public class DownloadPackageCommand : DeployCommandBase
{
    private readonly IPackageDownloader _downloader;
    private readonly IPackageCatalog _catalog;
    private readonly InstallRequest _request;
    private readonly IPrerequisiteInstaller _installer;

    public DownloadPackageCommand(IPackageDownloader downloader, IPackageCatalog catalog, InstallRequest request,
        IPrerequisiteInstaller installer)
    {
        _downloader = downloader;
        _catalog = catalog;
        _request = request;
        _installer = installer;
    }

    public override string Name => "Download";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // UploadToStagingCommand requires the LocalFile key, so this command has to run before it.
        context.Set(InstallKeys.LocalFile, await _downloader.EnsureLocalAsync(_request.Package, progress, cancellationToken));

        // The helper ids depend on both the request and the installer; each one is resolved
        // through the catalog and its cached path is stored under its own HelperLocal key.
        foreach (var helperId in _request.HelperCatalogIds(_installer))
        {
            context.Set(InstallKeys.HelperLocal(helperId),
                await _downloader.EnsureLocalAsync(_catalog.Get(helperId), progress, cancellationToken));
        }
    }
}

/// <summary>
/// Stages the downloaded artifacts in the host's staging directory, which is first created via an
/// elevated script. Uploads are skipped when the host already has an identical file (matching SHA).
/// </summary>
public class UploadToStagingCommand : DeployCommandBase
{
    private readonly InstallRequest _request;
    private readonly IPrerequisiteInstaller _installer;

    public UploadToStagingCommand(InstallRequest request, IPrerequisiteInstaller installer)
    {
        _request = request;
        _installer = installer;
    }

    public override string Name => "UploadToStaging";

    /// <summary>
    /// Compensation removes only the main package recorded under RemoteFile.
    /// </summary>
    public override bool IsCompensable => true;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // The staging directory is created elevated before any upload, because every remote path
        // below is joined onto it.
        await RunScriptAsync(context, context.Platform.MkdirScript(context.Layout.StagingDir), progress, cancellationToken,
            useElevation: true);

        var localFile = context.Require<string>(InstallKeys.LocalFile);
        // RemoteStagingName, when set, replaces the package's own file name on the host.
        var remote = context.Platform.Join(context.Layout.StagingDir, _request.Package.RemoteStagingName ?? _request.Package.FileName);
        await UploadIfNeededAsync(context, localFile, remote, progress, cancellationToken);
        // The key is set only after UploadIfNeededAsync returns, so CompensateAsync and
        // CleanupStagingCommand see this path only once its upload or skip has completed.
        context.Set(InstallKeys.RemoteFile, remote);

        foreach (var helperId in _request.HelperCatalogIds(_installer))
        {
            var localHelper = context.Require<string>(InstallKeys.HelperLocal(helperId));
            // Helpers are staged under their local cached file name.
            var remoteHelper = context.Platform.Join(context.Layout.StagingDir, Path.GetFileName(localHelper));
            await UploadIfNeededAsync(context, localHelper, remoteHelper, progress, cancellationToken);
            context.Set(InstallKeys.HelperRemote(helperId), remoteHelper);
        }
    }

    private async Task UploadIfNeededAsync(CommandContext context, string local, string remote, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // The local hash is computed once and used both for the skip check and for verification
        // after the upload.
        var localHash = PackageAnalyzer.Sha256Of(local);

        if (await context.Channel.ExistsAsync(remote, cancellationToken))
        {
            // The existing file is hashed without a timeout override and without elevation.
            var existing = await RunScriptAsync(context, context.Platform.Sha256Script(remote), progress, cancellationToken, null, false, false);
            // The upload is skipped only when the hash script succeeds and its trimmed output
            // matches case-insensitively; a failed script or a different hash falls through to a
            // fresh upload.
            if (existing.IsSuccess && existing.Stdout.Trim().Equals(localHash, StringComparison.OrdinalIgnoreCase))
            {
                progress.Report(CommandOutput.Info($"服务器已有 {Path.GetFileName(remote)}，跳过上传", Name));
                return;
            }
        }

        // Progress is throttled to steps of at least ten points, or to 100. Starting from -1,
        // updates at 3, 9, 12, 18 and 25 report only 9 (9 − (−1) = 10) and 25 (25 − 9 = 16).
        double lastPercent = -1;
        var reporter = new Progress<TransferProgress>(p =>
        {
            if (p.Percent - lastPercent >= 10 || p.Percent >= 100)
            {
                lastPercent = p.Percent;
                progress.Report(CommandOutput.Info($"上传 {Path.GetFileName(remote)} {p.Percent:F0}%", Name));
            }
        });
        await context.Channel.UploadAsync(local, remote, reporter, cancellationToken);

        // The file is re-hashed on the host after the upload; if the trimmed output does not match
        // case-insensitively, PackageChecksumMismatchException is thrown with the file name.
        var actual = await RunScriptAsync(context, context.Platform.Sha256Script(remote), progress, cancellationToken, useElevation: false);
        if (!actual.Stdout.Trim().Equals(localHash, StringComparison.OrdinalIgnoreCase))
            throw new PackageChecksumMismatchException(Path.GetFileName(remote));
    }

    public override Task CompensateAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Helper uploads are not removed here; only the main package path is deleted.
        if (context.Get<string>(InstallKeys.RemoteFile) is { } remote)
            return context.Channel.DeleteAsync(remote, recursive: false, cancellationToken);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Proves a component is genuinely installed with its real tooling — the `dotnet --list-runtimes` equivalent,
/// never a placeholder. Sits after the installer in every prerequisite plan, so success is reported only from
/// observed evidence on the host.
/// </summary>
public class VerifyPrerequisiteCommand : DeployCommandBase
{
    private readonly IPrerequisiteRegistry _registry;
    private readonly Prerequisite _prerequisite;
    /// <summary>
    /// With the default of 6 and a 5-second wait after each miss, the probe runs up to six times
    /// with about 30 seconds of total delay, including one wait after the final miss. A value of
    /// zero or less skips probing and throws at once.
    /// </summary>
    private readonly int _attempts;

    public VerifyPrerequisiteCommand(IPrerequisiteRegistry registry, Prerequisite prerequisite, int attempts = 6)
    {
        _registry = registry;
        _prerequisite = prerequisite;
        _attempts = attempts;
    }

    public override string Name => "Verify:" + _prerequisite;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // The probe is chosen per prerequisite and per server.
        var probe = _registry.GetProbe(_prerequisite, context.Server);
        ProbeResult? last = null;

        for (var attempt = 1; attempt <= _attempts; attempt++)
        {
            last = await probe.ProbeAsync(context, cancellationToken);
            // Every result is stored, so after a failure the context holds the last observed
            // status.
            context.Set(ContextKeys.Probe(_prerequisite), last);

            // Only Installed ends the loop; every other status is retried.
            if (last.Status == ProbeStatus.Installed)
            {
                progress.Report(CommandOutput.Info($"{_prerequisite} 已就绪：{last.Version} {last.Detail}".Trim(), Name));
                return;
            }

            progress.Report(CommandOutput.Info($"等待 {_prerequisite} 就绪（{attempt}/{_attempts}）：{last.Status} {last.Detail}".Trim(), Name));
            // The delay observes the token, so cancellation ends the loop with an exception.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }

        throw new PrerequisiteVerifyFailedException(_prerequisite);
    }
}

/// <summary>
/// Deletes the staged files recorded in the context, ignoring any failure.
/// </summary>
public class CleanupStagingCommand : DeployCommandBase
{
    public override string Name => "CleanupStaging";

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Best effort: a leftover installer on disk is not worth failing a successful deploy over.
        foreach (var key in context.Items.Keys.Where(k => k == InstallKeys.RemoteFile || (k.StartsWith("Install:Helper:", StringComparison.Ordinal) && k.EndsWith(":Remote", StringComparison.Ordinal))).ToList())
        {
            // Values that are not strings, including null, are skipped.
            if (context.Items[key] is not string remote) continue;
            // Every exception is swallowed, including cancellation, so the remaining files are
            // still attempted.
            try { await context.Channel.DeleteAsync(remote, recursive: false, cancellationToken); }
            catch { /* see above */ }
        }
    }
}

/// <summary>Opens the component's TCP port in whatever firewall is active on the host; best-effort.</summary>
public class OpenFirewallPortCommand : DeployCommandBase
{
    private readonly int _port;
    private readonly string _label;

    public OpenFirewallPortCommand(int port, string label)
    {
        _port = port;
        _label = label;
    }

    public override string Name => "Firewall:" + _port;

    public override async Task ExecuteAsync(CommandContext context, IProgress<CommandOutput> progress, CancellationToken cancellationToken)
    {
        // Single quotes are doubled so the label fits inside the PowerShell single-quoted rule
        // name; a null label interpolates as empty.
        var label = _label?.Replace("'", "''");
        // Windows adds an inbound TCP allow rule only when no rule with that display name exists.
        // Linux uses firewalld when it is active, otherwise ufw when installed and active,
        // otherwise none. Each branch prints a marker that becomes the Info message.
        var script = context.Platform.Family == OsFamily.Windows
            ? $"$name = 'LogiMaster {label} {_port}'; if (-not (Get-NetFirewallRule -DisplayName $name -ErrorAction SilentlyContinue)) {{ New-NetFirewallRule -DisplayName $name -Direction Inbound -Protocol TCP -LocalPort {_port} -Action Allow | Out-Null; Write-Output 'RULE_ADDED' }} else {{ Write-Output 'RULE_EXISTS' }}"
            : $"if systemctl is-active -q firewalld 2>/dev/null; then firewall-cmd --permanent --add-port={_port}/tcp >/dev/null && firewall-cmd --reload >/dev/null && echo FIREWALLD; " +
              $"elif command -v ufw >/dev/null 2>&1 && ufw status 2>/dev/null | grep -q '^Status: active'; then ufw allow {_port}/tcp >/dev/null && echo UFW; else echo NO_FIREWALL; fi";

        // Runs elevated without a timeout override.
        var result = await RunScriptAsync(context, script, progress, cancellationToken, null, true, false);
        // A failure becomes a warning instead of an exception, so the command never fails the
        // pipeline.
        progress.Report(result.IsSuccess
            ? CommandOutput.Info($"端口 {_port}：{result.Stdout.Trim()}", Name)
            : CommandOutput.Warning($"放行端口 {_port} 失败：{result.Stderr.Trim()}", Name));
    }
}

/// <summary>
/// The nssm release zip ships win64/win32/arm64 copies; the win64 one is preferred, falling back
/// to any nssm.exe found in the archive.
/// </summary>
public static class NssmPackageHelper
{
    /// <summary>
    /// An input ending in .exe is returned unchanged and outputDirectory is not touched.
    /// </summary>
    public static string ExtractExecutable(string localFile, string outputDirectory)
    {
        if (localFile.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return localFile; // already a bare nssm.exe

        Directory.CreateDirectory(outputDirectory);
        var target = Path.Combine(outputDirectory, "nssm.exe");
        using var archive = ZipFile.OpenRead(localFile);
        // The first entry in archive order that is named nssm.exe under a win64/ path wins;
        // otherwise any nssm.exe; with neither, PackageNoComponentFoundException is thrown.
        var entry = archive.Entries.FirstOrDefault(e => e.FullName.Contains("win64/", StringComparison.OrdinalIgnoreCase)
                                                     && e.Name.Equals("nssm.exe", StringComparison.OrdinalIgnoreCase))
                    ?? archive.Entries.FirstOrDefault(e => e.Name.Equals("nssm.exe", StringComparison.OrdinalIgnoreCase))
                    ?? throw new PackageNoComponentFoundException();
        // The fixed target nssm.exe is overwritten on every call.
        entry.ExtractToFile(target, overwrite: true);
        return target;
    }
}
