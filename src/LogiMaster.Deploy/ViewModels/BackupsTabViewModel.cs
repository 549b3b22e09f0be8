/*
 * Backs the backups tab for the project page's selected server: it lists, creates, downloads and
 * deletes remote backups, and opens the local backup folder. Every server command runs through
 * GuardAsync, which warns and stops when no server is selected, and otherwise wraps the work in
 * the log pane's busy state and sends any exception to the error presenter. Create and delete
 * reload the list when they finish. Create and download put their outcome in LastResult and
 * LastResultIsError.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrotec.LogiMaster.Deploy.Backups;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

public partial class BackupsTabViewModel(
    ProjectPageViewModel page,
    IBackupAppService backups,
    LocalPaths paths,
    DialogService dialogs,
    ErrorPresenter errors,
    LogPaneViewModel log,
    Loc loc)
    : ViewModelBase(loc)
{
    [ObservableProperty] private BackupRow? _selectedRow;
    [ObservableProperty] private bool _downloadAfterCreate = true;
    [ObservableProperty] private string _lastResult = string.Empty;
    [ObservableProperty] private bool _lastResultIsError;

    public ObservableCollection<BackupRow> Rows { get; } = [];

    public string LocalDirectory => paths.ProjectBackupsDirectory(page.Project.Code);

    /// <summary>没选服务器时只提示；否则在日志面板的忙碌状态下执行操作。</summary>
    private async Task GuardAsync(string busy, Func<Task> action)
    {
        // The server commands use SelectedServer! inside their actions, and this check is what
        // makes that safe.
        if (page.SelectedServer is null)
        {
            log.Report(CommandOutput.Warning(L["Env.NoServer"]));
            return;
        }

        log.Begin(busy);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            errors.Show(ex);
        }
        finally
        {
            // Runs on success, failure and exception alike, so the busy state always ends.
            log.End();
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => GuardAsync(L["Backup.Refreshing"], async () =>
    {
        var list = await backups.GetListAsync(page.Project.Id, page.SelectedServer!.Id);
        Rows.Clear();
        foreach (var dto in list)
        {
            Rows.Add(new BackupRow(dto));
        }

        // Picks the first backup, or null when the server returned none.
        SelectedRow = Rows.FirstOrDefault();
    });

    [RelayCommand]
    private Task CreateAsync() => GuardAsync(L["Backup.Creating"], async () =>
    {
        var result = await backups.CreateAsync(
            page.Project.Id,
            page.SelectedServer!.Id,
            new BackupInput { Download = DownloadAfterCreate },
            log);

        LastResultIsError = !result.IsSuccess;
        // Size is shown in MiB: 5242880 bytes gives 5.0, and a missing size gives 0. A missing
        // local file, such as when download was off, shows "-".
        LastResult = result.IsSuccess
            ? string.Format(L["Backup.Created"], result.RemoteFile, (result.SizeBytes ?? 0) / 1024.0 / 1024.0, result.LocalFile ?? "-")
            : string.Format(L["Backup.Failed"], result.FailedStep, result.Error);

        // Refresh runs its own guard, so the log gets a second Begin/End inside this one.
        await RefreshAsync();
    });

    [RelayCommand]
    private Task DownloadAsync(BackupRow? row) => GuardAsync(L["Backup.Downloading"], async () =>
    {
        // The command parameter takes priority, and the selected row is the fallback. If both are
        // null, nothing happens.
        row ??= SelectedRow;
        if (row is null)
        {
            return;
        }

        var result = await backups.DownloadAsync(page.Project.Id, page.SelectedServer!.Id, row.Dto.RemotePath, log);

        LastResultIsError = !result.IsSuccess;
        LastResult = result.IsSuccess
            ? string.Format(L["Backup.Downloaded"], result.LocalFile)
            : string.Format(L["Backup.Failed"], result.FailedStep, result.Error);
    });

    [RelayCommand]
    private Task DeleteAsync(BackupRow? row) => GuardAsync(L["Common.Busy"], async () =>
    {
        row ??= SelectedRow;
        // Declining the confirmation returns before anything is deleted.
        if (row is null || !dialogs.Confirm(string.Format(L["Backup.DeleteConfirm"], row.Name)))
        {
            return;
        }

        await backups.DeleteAsync(page.Project.Id, page.SelectedServer!.Id, row.Dto.RemotePath);
        await RefreshAsync();
    });

    [RelayCommand]
    private void OpenLocalFolder()
    {
        // Creates the folder if it is missing, so Explorer has a folder to open even before the
        // first download.
        Directory.CreateDirectory(LocalDirectory);
        Process.Start(new ProcessStartInfo("explorer.exe", LocalDirectory) { UseShellExecute = true });
    }
}
