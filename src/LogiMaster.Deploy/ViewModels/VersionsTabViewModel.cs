/*
 * View model for a tab that lists the deployed versions and deployment history of the selected
 * server in a project, and runs rollback and cleanup of old versions there. Each command goes
 * through GuardAsync, which needs a selected server on the ProjectPageViewModel, brackets the work
 * with log pane Begin and End, and shows any exception through ErrorPresenter. Rollback and
 * cleanup ask for confirmation through DialogService, store a localized outcome in LastResult and
 * LastResultIsError, then reload both lists.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.Versions;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

public partial class VersionsTabViewModel : ViewModelBase
{
    private readonly ProjectPageViewModel _page;
    private readonly IVersionAppService _versions;
    private readonly DialogService _dialogs;
    private readonly ErrorPresenter _errors;
    private readonly LogPaneViewModel _log;

    public ObservableCollection<VersionRow> Rows { get; } = new();
    public ObservableCollection<HistoryRow> History { get; } = new();

    [ObservableProperty] private VersionRow? _selectedRow;
    [ObservableProperty] private string _lastResult = string.Empty;
    [ObservableProperty] private bool _lastResultIsError;

    public VersionsTabViewModel(
        ProjectPageViewModel page, IVersionAppService versions, DialogService dialogs,
        ErrorPresenter errors, LogPaneViewModel log, Loc loc) : base(loc)
    {
        _page = page;
        _versions = versions;
        _dialogs = dialogs;
        _errors = errors;
        _log = log;
    }

    /// <summary>
    /// With no selected server the action never runs and only a warning is logged, which is why the
    /// action bodies can use SelectedServer with the null-forgiving operator.
    /// </summary>
    private async Task GuardAsync(string busy, Func<Task> action)
    {
        if (_page.SelectedServer is null)
        {
            _log.Report(CommandOutput.Warning(L["Env.NoServer"]));
            return;
        }

        _log.Begin(busy);
        try { await action(); }
        catch (Exception ex) { _errors.Show(ex); }
        finally { _log.End(); }
    }

    [RelayCommand]
    private Task RefreshAsync() => GuardAsync(L["Versions.Refreshing"], async () =>
    {
        var components = await _versions.GetListAsync(_page.Project.Id, _page.SelectedServer!.Id);
        Rows.Clear();
        // Rows from all components are merged into one list, newest stamp first by ordinal string
        // comparison; equal stamps keep the order of the components in the server's list. For
        // example stamps 0002 and 0001 sort in that order whichever component each belongs to.
        foreach (var row in components
            .SelectMany((component, order) => component.Versions.Select(v =>
                {
                    // Components that are missing from the page's list take the kind the server
                    // reports for them.
                    var kind = _page.Components.FirstOrDefault(c => c.Id == component.ComponentId)
                        ?.Kind ?? component.Kind;
                    return (order, row: new VersionRow(component, v, kind));
                }))
            .OrderByDescending(x => x.row.Stamp, StringComparer.Ordinal)
            .ThenBy(x => x.order)
            .Select(x => x.row))
            Rows.Add(row);

        var history = await _versions.GetHistoryAsync(_page.Project.Id, _page.SelectedServer.Id);
        History.Clear();
        foreach (var entry in history) History.Add(new HistoryRow(entry));

        // Selects the newest row after each reload, or null when the list is empty.
        SelectedRow = Rows.FirstOrDefault();
    });

    [RelayCommand]
    private Task RollbackAsync(VersionRow? row) => GuardAsync(L["Versions.RollingBack"], async () =>
    {
        // The command parameter wins; without one the currently selected row is used.
        row ??= SelectedRow;
        if (row is null) return;
        // Current versions and rows that cannot be rolled back end with a warning before any
        // confirmation is asked.
        if (row.Dto.IsCurrent)
        {
            _log.Report(CommandOutput.Warning(L["Versions.AlreadyCurrent"]));
            return;
        }
        if (!row.CanRollback)
        {
            _log.Report(CommandOutput.Warning(L["Versions.MigratorNoRollback"]));
            return;
        }
        if (!_dialogs.Confirm(string.Format(L["Versions.RollbackConfirm"], row.Component, row.Stamp)))
            return;

        // Targets whose deployment ended in Failed need a second confirmation. Declining it cancels
        // the whole rollback.
        var allowFailedTarget = false;
        if (row.Dto.Status == DeployStatus.Failed)
        {
            allowFailedTarget = _dialogs.Confirm(
                string.Format(L["Versions.RollbackFailedTargetConfirm"], row.Stamp));
            if (!allowFailedTarget) return;
        }

        // AllowFailedTarget is true only when the target failed and the user accepted both
        // confirmations.
        var result = await _versions.RollbackAsync(
            _page.Project.Id, _page.SelectedServer!.Id,
            new RollbackInput
            {
                ComponentId = row.ComponentId,
                TargetStamp = row.Stamp,
                AllowFailedTarget = allowFailedTarget
            }, _log);

        // A failed result is reported through the step and error returned by the service rather
        // than as an exception, so ErrorPresenter is not involved here.
        LastResultIsError = !result.IsSuccess;
        LastResult = result.IsSuccess
            ? string.Format(L["Versions.RollbackSucceeded"], row.Component, row.Stamp, result.DurationSeconds)
            : string.Format(L["Versions.OperationFailed"], result.FailedStep, result.Error);
        // RefreshAsync runs its own GuardAsync, so the log pane gets a nested Begin and End inside
        // this operation's pair.
        await RefreshAsync();
    });

    [RelayCommand]
    private Task CleanupAsync() => GuardAsync(L["Versions.CleaningUp"], async () =>
    {
        // The keep count comes from the project's retention setting and is also shown in the
        // confirmation text.
        var keep = _page.Project.Settings.RetentionCount;
        if (!_dialogs.Confirm(string.Format(L["Versions.CleanupConfirm"], keep))) return;

        var result = await _versions.CleanupAsync(
            _page.Project.Id, _page.SelectedServer!.Id,
            new CleanupInput { KeepCount = keep }, _log);

        LastResultIsError = !result.IsSuccess;
        LastResult = result.IsSuccess
            ? string.Format(L["Versions.CleanupSucceeded"], result.Deleted.Count,
                string.Join(", ", result.Deleted))
            : string.Format(L["Versions.OperationFailed"], result.FailedStep, result.Error);
        await RefreshAsync();
    });
}
