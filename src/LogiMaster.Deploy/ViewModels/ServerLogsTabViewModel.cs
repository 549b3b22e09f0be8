/*
 * Backs a server logs tab. Refresh loads the file list for the page's current project and selected
 * server into a full row cache. ApplyFilter rebuilds the visible Rows from that cache whenever
 * either date or the range-only flag changes. Both async commands run through GuardAsync, which
 * does nothing without a selected server and shows any failure instead of throwing. Download sends
 * the normalized inclusive date range in one request and reports the resulting package. The folder
 * command opens the project's local logs directory in Explorer.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Localization;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.ServerLogs;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

/// <summary>Лог-файл на сервере (строка списка).</summary>
public sealed class ServerLogRow
{
    public ServerLogRow(ServerLogFileDto dto, string serviceOutputLabel)
    {
        Dto = dto;
        // Files without a version are the service's own output, so they show the shared localized
        // label instead.
        Source = dto.Version ?? serviceOutputLabel;
    }

    public ServerLogFileDto Dto { get; }
    public string Component => Dto.Component;
    public string Name => Dto.Name;
    public string Date => Dto.Date.ToString("yyyy-MM-dd");

    /// <summary>Версия компонента или подпись вывода сервиса для файла сервиса.</summary>
    public string Source { get; }

    /// <summary>
    /// Bytes are shown as mebibytes with two decimals, e.g. 1572864 bytes gives "1.50 MB".
    /// </summary>
    public string Size => $"{Dto.SizeBytes / 1048576.0:F2} MB";
    public string LastWrite => Dto.LastWrite.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}

/// <summary>
/// Логи компонентов с текущего проекта: фильтр по дате/диапазону, скачивание
/// всего диапазона за один запрос. Список заполняется по кнопке Refresh.
/// </summary>
public partial class ServerLogsTabViewModel : ViewModelBase
{
    private readonly ProjectPageViewModel _page;
    private readonly IServerLogAppService _logs;
    private readonly LocalPaths _paths;
    private readonly ErrorPresenter _errors;
    private readonly LogPaneViewModel _log;

    /// <summary>
    /// This is the unfiltered list from the last Refresh. Rows is always rebuilt from it, and
    /// Refresh replaces it whole rather than editing it.
    /// </summary>
    private List<ServerLogRow> _all = new();

    public ServerLogsTabViewModel(ProjectPageViewModel page, IServerLogAppService logs,
        LocalPaths paths, ErrorPresenter errors, LogPaneViewModel log, Loc loc) : base(loc)
    {
        _page = page;
        _logs = logs;
        _paths = paths;
        _errors = errors;
        _log = log;
    }

    public ObservableCollection<ServerLogRow> Rows { get; } = [];

    [ObservableProperty] private ServerLogRow? _selectedRow;
    [ObservableProperty] private DateTime? _fromDate = DateTime.Today;
    [ObservableProperty] private DateTime? _toDate = DateTime.Today;
    [ObservableProperty] private bool _isRangeOnly;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private string _lastResult = string.Empty;
    [ObservableProperty] private bool _lastResultIsError;

    /// <summary>Локальная папка логов проекта.</summary>
    public string LocalDirectory => string.Format(
        L["ServerLogs.LocalDirectory"], _paths.ProjectServerLogsDirectory(_page.Project.Code));

    /// <summary>
    /// Each change to a filter input re-runs ApplyFilter, which also recomputes Summary.
    /// </summary>
    partial void OnFromDateChanged(DateTime? value) => ApplyFilter();
    partial void OnToDateChanged(DateTime? value) => ApplyFilter();
    partial void OnIsRangeOnlyChanged(bool value) => ApplyFilter();

    /// <summary>
    /// Without a selected server, only a warning is logged and the action never runs. Otherwise
    /// Begin and End bracket the action even when it throws, and the exception goes to the error
    /// presenter rather than back to the command.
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

    /// <summary>Диапазон из полей; границы включительно, нормализованы по возрастанию.</summary>
    private (DateTime From, DateTime To)? Range()
    {
        // If either date is empty, there is no range: range-only filtering then shows no rows, and
        // Download reports NoDate.
        if (FromDate is not { } from || ToDate is not { } to)
        {
            return null;
        }
        var fromDate = from.Date;
        var toDate = to.Date;
        // Time parts are dropped and reversed bounds are swapped, so From on the 10th and To on
        // the 3rd give the range 3rd..10th.
        return fromDate <= toDate ? (fromDate, toDate) : (toDate, fromDate);
    }

    private bool InRange(ServerLogRow row)
    {
        var range = Range();
        // Both bounds are inclusive, and a missing range matches nothing.
        return range is not null && row.Dto.Date >= range.Value.From && row.Dto.Date <= range.Value.To;
    }

    /// <summary>Пересобрать отображаемый список по фильтрам дат.</summary>
    private void ApplyFilter()
    {
        // The current selection is kept across the rebuild if it is still visible; otherwise the
        // first row is selected, or null when Rows is empty.
        var selected = SelectedRow;
        Rows.Clear();
        foreach (var row in IsRangeOnly ? _all.Where(InRange) : _all)
        {
            Rows.Add(row);
        }
        SelectedRow = selected is not null && Rows.Contains(selected) ? selected : Rows.FirstOrDefault();

        // Summary always counts in-range files, even when the range-only flag is off: the total
        // count, the in-range count and the in-range size in MB.
        var inRange = _all.Where(InRange).ToList();
        Summary = string.Format(L["ServerLogs.Summary"], _all.Count, inRange.Count,
            inRange.Sum(r => r.Dto.SizeBytes) / 1048576.0);
    }

    [RelayCommand]
    private Task RefreshAsync() => GuardAsync(L["ServerLogs.Refreshing"], async () =>
    {
        // GuardAsync has already returned when no server is selected, so SelectedServer is set
        // here.
        var list = await _logs.GetListAsync(_page.Project.Id, _page.SelectedServer!.Id);
        var serviceOutput = L["ServerLogs.SourceService"];
        // The label is looked up once and shared by every row.
        _all = list.Select(f => new ServerLogRow(f, serviceOutput)).ToList();
        ApplyFilter();
    });

    [RelayCommand]
    private Task DownloadAsync() => GuardAsync(L["ServerLogs.Downloading"], async () =>
    {
        // Download uses only the date fields. It ignores the range-only flag and the current list.
        if (Range() is not (var from, var to))
        {
            LastResultIsError = true;
            LastResult = L["ServerLogs.NoDate"];
            return;
        }
        // The log pane is passed along so the service can write its own output into it.
        var package = await _logs.DownloadAsync(_page.Project.Id, _page.SelectedServer!.Id,
            new DownloadServerLogsInput { From = from, To = to }, _log);

        LastResultIsError = false;
        LastResult = string.Format(L["ServerLogs.Downloaded"], package.FileCount,
            package.SizeBytes / 1048576.0, package.PackageSizeBytes / 1048576.0, package.LocalFile);
        _log.Report(CommandOutput.Info(LastResult));
    });

    [RelayCommand]
    private void OpenLocalFolder()
    {
        var path = _paths.ProjectServerLogsDirectory(_page.Project.Code);
        // The directory is created first, so it exists before Explorer is asked to open it.
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
    }
}
