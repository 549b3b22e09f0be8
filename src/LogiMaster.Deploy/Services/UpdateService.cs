/*
 * Runs the self-update flow: it asks IUpdateChecker whether a version newer than the running one
 * exists, reports the outcome in a message box or the log pane, downloads the package after the
 * user agrees, then writes a PowerShell script that installs it, starts that script and shuts the
 * application down. CurrentVersion supplies the version sent to the checker, CheckAndPromptAsync
 * is the entry point, and Apply runs only after a download has succeeded.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using Microsoft.Extensions.Logging;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Updates;
using Belrotec.LogiMaster.Deploy.ViewModels;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Services;

/// <summary>
/// Checks for updates, asks the user, downloads, and applies via a detached
/// script that waits for this process to exit.
/// </summary>
public class UpdateService : ITransientDependency
{
    private readonly IUpdateChecker _checker;
    private readonly LocalPaths _paths;
    private readonly Loc _loc;
    private readonly LogPaneViewModel _log;
    private readonly ErrorPresenter _errors;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(IUpdateChecker checker, LocalPaths paths, Loc loc, LogPaneViewModel log,
        ErrorPresenter errors, ILogger<UpdateService> logger)
    {
        _checker = checker;
        _paths = paths;
        _loc = loc;
        _log = log;
        _errors = errors;
        _logger = logger;
    }

    /// <summary>The running version, from the informational (SemVer) attribute.</summary>
    public static Version CurrentVersion
    {
        get
        {
            var informational = Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (informational != null)
            {
                // Strip build metadata (+sha) before parsing.
                var plusIndex = informational.IndexOf('+');
                // With "1.4.2+abc123", plusIndex is 5 and "1.4.2" is parsed. A missing '+' (-1) or a
                // leading '+' (0) parses the whole string.
                if (Version.TryParse(plusIndex > 0 ? informational[..plusIndex] : informational, out var parsed))
                    return parsed;
            }

            // Falls back to the assembly version when the informational attribute is missing or
            // unparsable, and to 0.0.0 when there is no entry assembly.
            return Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        }
    }

    public virtual async Task CheckAndPromptAsync(bool silentIfNone)
    {
        UpdateCheckResult result;
        try
        {
            result = await _checker.CheckAsync(CurrentVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed");
            // A thrown check error is logged in every case but shown to the user only for a manual
            // check; a silent check ends here without any dialog.
            if (!silentIfNone)
                _errors.Show(ex);
            return;
        }

        if (!result.IsAvailable)
        {
            if (!silentIfNone)
            {
                // A result without an update may still carry an Error; a manual check shows it in
                // the box, a silent check writes it to the log pane, and a plain no-update result
                // stays silent.
                var msg = result.Error is null
                    ? string.Format(_loc["Update.None"], CurrentVersion)
                    : string.Format(_loc["Update.CheckFailed"], result.Error);
                MessageBox.Show(Application.Current.MainWindow!, msg, _loc["Update.Check"],
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (result.Error is not null)
            {
                _log.Report(CommandOutput.Info(string.Format(_loc["Update.CheckFailed"], result.Error)));
            }

            return;
        }

        var manifest = result.Manifest!;
        // Size is shown in megabytes: 5,242,880 bytes divided twice by 1024 gives 5.0.
        var text = string.Format(_loc["Update.Available"], manifest.Version, CurrentVersion,
            manifest.SizeBytes / 1024.0 / 1024.0, manifest.Notes);
        if (MessageBox.Show(Application.Current.MainWindow!, text, _loc["Update.Check"],
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _log.Begin(string.Format(_loc["Update.Downloading"], manifest.Version));
        string zipPath;
        try
        {
            zipPath = await _checker.DownloadAsync(manifest, _log);
        }
        catch (Exception ex)
        {
            _errors.Show(ex);
            return;
        }
        finally
        {
            // End runs whether the download succeeds or throws, closing the log section opened by
            // Begin.
            _log.End();
        }

        Apply(zipPath);
    }

    protected virtual void Apply(string zipPath)
    {
        var exe = Environment.ProcessPath ?? Path.Combine(_paths.BaseDirectory, "LogiMaster.Deploy.exe");
        // Trailing separators are stripped from the install directory before it is embedded in the
        // script, so C:\App\ becomes C:\App.
        var script = UpdateApplier.BuildScript(
            Environment.ProcessId, zipPath, _paths.BaseDirectory.TrimEnd('\\', '/'), exe);
        var scriptPath = Path.Combine(_paths.UpdatesDirectory, "apply-update.ps1");
        // Written with a UTF-8 byte-order mark so Windows PowerShell reads non-ASCII paths as
        // UTF-8 rather than in the system code page.
        File.WriteAllText(scriptPath, script, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        _log.Report(CommandOutput.Info(_loc["Update.Applying"]));
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe",
            $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = _paths.BaseDirectory
        });
        // Shutdown follows the script start so this process exits and releases its files while the
        // script, which was given this process id, waits for it.
        Application.Current.Shutdown();
    }
}
