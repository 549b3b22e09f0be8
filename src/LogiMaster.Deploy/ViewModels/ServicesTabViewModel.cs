/*
 * Drives the service tab of a project page. RefreshAsync loads the status of every component on
 * the page's selected server and rebuilds Rows, while start, stop, restart and tail act on the
 * selected row. Every command runs through GuardAsync, which needs a selected server, brackets the
 * work with the log pane's Begin and End, and shows any exception. ServiceRow wraps one status
 * DTO, and Update swaps in a new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Services;
namespace Belrotec.LogiMaster.Deploy.ViewModels;

/// <summary>
/// 服务控制页。所有动作作用于页面选中的单个目标机，且一次只控制选中的一个服务。
/// </summary>
public partial class ServicesTabViewModel : ViewModelBase
{
    private readonly ProjectPageViewModel _page;
    private readonly IServiceControlAppService _services;
    private readonly ErrorPresenter _errors;
    private readonly LogPaneViewModel _log;

    public ObservableCollection<ServiceRow> Rows { get; } = new();

    public IReadOnlyList<int> TailChoices { get; } = new[] { 100, 200, 500, 2000 };

    /// <summary>
    /// Changing the selection re-checks whether the four commands can run and refreshes
    /// SelectionHint, so the buttons follow the selected row.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(StopCommand),
         nameof(RestartCommand), nameof(TailCommand))]
    [NotifyPropertyChangedFor(nameof(SelectionHint))]
    private ServiceRow? _selectedRow;

    [ObservableProperty]
    private string _logTail = string.Empty;

    [ObservableProperty] private int _tailLines = 200;

    public string SelectionHint => SelectedRow is null
        ? L["Services.SelectHint"]
        : (SelectedRow.IsService
            ? string.Format(L["Services.Selected"], SelectedRow.Name, SelectedRow.ServiceName)
            : string.Format(L["Services.NotService"], SelectedRow.Name));
    public ServicesTabViewModel(
        ProjectPageViewModel page,
        IServiceControlAppService services,
        ErrorPresenter errors,
        LogPaneViewModel log,
        Loc loc) : base(loc)
    {
        _page = page;
        _services = services;
        _errors = errors;
        _log = log;
    }

    /// <summary>
    /// Start, stop and restart need a row that is a service, while tail accepts any row.
    /// </summary>
    private bool CanControl() => SelectedRow is { IsService: true };
    private bool CanTail() => SelectedRow is not null;

    /// <summary>
    /// With no selected server, only a warning is logged and the action never runs. Exceptions are
    /// shown, not rethrown, so callers always see a completed task.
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
    private Task RefreshAsync() => GuardAsync(L["Services.Refreshing"], async () =>
    {
        var dtos = await _services.GetStatusAsync(_page.Project.Id, _page.SelectedServer!.Id, _log);
        // Only the component id is kept, because the row objects are replaced below and the old
        // instance would match nothing.
        var selected = SelectedRow?.ComponentId;
        Rows.Clear();
        foreach (var dto in dtos) Rows.Add(new ServiceRow(dto));
        // 重建行集合时保留用户原本的选择，避免每次刷新后用户又要从头选。
        SelectedRow = Rows.FirstOrDefault(r => r.ComponentId == selected) ?? Rows.FirstOrDefault(r => r.IsService);
    });

    [RelayCommand(CanExecute = nameof(CanControl))]
    private Task StartAsync() => ControlAsync(ServiceOperation.Start);

    [RelayCommand(CanExecute = nameof(CanControl))]
    private Task StopAsync() => ControlAsync(ServiceOperation.Stop);

    [RelayCommand(CanExecute = nameof(CanControl))]
    private Task RestartAsync() => ControlAsync(ServiceOperation.Restart);

    private Task ControlAsync(ServiceOperation operation)
    {
        // The row is read once, so the operation and its Update hit the same row even if the
        // selection changes during the await.
        var row = SelectedRow;
        if (row is not { IsService: true }) return Task.CompletedTask;

        // The busy text is the operation name plus the service name, for example "Restart"
        // followed by the row's ServiceName.
        return GuardAsync($"{operation} {row.ServiceName}", async () =>
        {
            var result = await _services.ControlAsync(
                _page.Project.Id, _page.SelectedServer!.Id, row.ComponentId, operation, _log);
            // Updating the existing row in place keeps it selected and refreshes its columns
            // without rebuilding Rows.
            row.Update(result);
        });
    }

    [RelayCommand(CanExecute = nameof(CanTail))]
    private Task TailAsync()
    {
        var row = SelectedRow;
        if (row is null) return Task.CompletedTask;
        // TailLines is read when the call is made, and the returned text replaces LogTail as a
        // whole.
        return GuardAsync(L["Services.Tailing"], async () =>
            LogTail = await _services.TailLogAsync(
                _page.Project.Id, _page.SelectedServer!.Id, row.ComponentId, TailLines));
    }
}
/// <summary>单个组件刷新后的服务状态投影。<see cref="Dto"/> 是真值，其余计算属性都读它，刷新从不在
/// 第二份副本上工作。</summary>
public partial class ServiceRow : ObservableObject
{
    [ObservableProperty]
    private ComponentServiceStatusDto _dto;

    public Guid ComponentId => Dto.ComponentId;
    public string Name => Dto.Name;
    /// <summary>
    /// A missing service name, stamp or non-service state shows as "-", while missing status or
    /// detail shows as empty.
    /// </summary>
    public string ServiceName => Dto.ServiceName ?? "-";
    public bool IsService => Dto.IsService;
    public string State => Dto.IsService ? Dto.State.ToString() : "-";
    public string CurrentStamp => Dto.CurrentStamp ?? "-";
    public string CurrentStatus => Dto.CurrentStatus?.ToString() ?? string.Empty;
    public string Detail => Dto.Detail ?? string.Empty;

    public ServiceRow(ComponentServiceStatusDto dto) => _dto = dto;

    public void Update(ComponentServiceStatusDto dto)
    {
        Dto = dto;
        // An empty property name signals that every property changed, since the computed columns
        // raise nothing when Dto is set.
        OnPropertyChanged(string.Empty);
    }
}
