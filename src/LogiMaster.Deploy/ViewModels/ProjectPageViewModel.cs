/*
 * Backs a project page: it keeps an editable copy of the project's settings, the project's servers
 * and components, and the results of the last environment probe for the selected server. Each edit
 * command calls the project service, which returns a fresh ProjectDto. That DTO goes through
 * Apply, which reloads every property and collection and raises ProjectChanged. The five tab view
 * models get this instance and share its state. Most commands run inside GuardAsync, which shows a
 * busy state in the log pane and reports exceptions. The install command runs its own load step
 * and probes again after a successful install.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrotec.LogiMaster.Deploy.Backups;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Deployments;
using Belrotec.LogiMaster.Deploy.Environments;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Prerequisites;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.ServerLogs;
using Belrotec.LogiMaster.Deploy.Versions;
using Belrotec.LogiMaster.Deploy.Views.Dialogs;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

/// <summary>
/// 项目页：项目页顶部的环境头 + 下方选项卡（部署/服务/备份/版本/服务器日志）。
/// </summary>
public partial class ProjectPageViewModel : ViewModelBase
{
    /// <summary>
    /// Only the services this class calls itself are kept; the package, deployment, backup,
    /// version, service-control and server-log services go straight to the tab view models.
    /// </summary>
    private readonly IProjectAppService _projects;
    private readonly IEnvironmentAppService _environments;
    private readonly IPrerequisiteAppService _prerequisites;
    private readonly DialogService _dialogs;
    private readonly ErrorPresenter _errors;
    private readonly LogPaneViewModel _log;

    [ObservableProperty]
    private ProjectDto _project;
    [ObservableProperty]
    private string _displayName = string.Empty;
    /// <summary>
    /// These editable copies of the settings are only sent back by SaveProjectAsync; changing them
    /// does not alter Project or Title.
    /// </summary>
    [ObservableProperty]
    private int _retentionCount;
    [ObservableProperty]
    private int _healthTimeoutSeconds;
    [ObservableProperty]
    private int _migratorTimeoutMinutes;
    [ObservableProperty]
    private bool _backupBeforeMigrate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedServerSummary))]
    private ServerDto? _selectedServer;
    [ObservableProperty]
    private ComponentDto? _selectedComponent;
    [ObservableProperty]
    private string _osSummary = string.Empty;
    [ObservableProperty]
    private string _diskFree = string.Empty;
    /// <summary>
    /// InstallAsync falls back to this row when the command has no parameter.
    /// </summary>
    [ObservableProperty]
    private ProbeRow? _selectedProbeRow;

    /// <summary>
    /// These collections are cleared and refilled in place, never reassigned, so bindings keep the
    /// same instances.
    /// </summary>
    public ObservableCollection<ServerDto> Servers { get; } = [];
    public ObservableCollection<ComponentDto> Components { get; } = [];
    public ObservableCollection<ProbeRow> ProbeRows { get; } = [];

    public ProjectPageViewModel(
        ProjectDto project,
        IProjectAppService projects,
        IEnvironmentAppService environments,
        IPackageAppService packages,
        IDeploymentAppService deployments,
        IServiceControlAppService serviceControl,
        IPrerequisiteAppService prerequisites,
        IBackupAppService backups,
        IVersionAppService versions,
        IServerLogAppService serverLogs,
        LocalPaths paths,
        DialogService dialogs,
        ErrorPresenter errors,
        LogPaneViewModel log,
        Loc loc) : base(loc)
    {
        _projects = projects;
        _environments = environments;
        _prerequisites = prerequisites;
        _dialogs = dialogs;
        _errors = errors;
        _log = log;
        // Project is set before the tabs are given this instance, and Apply runs only after all
        // five tabs exist.
        _project = project;

        DeployTab = new DeployTabViewModel(this, packages, deployments, dialogs, errors, log, loc);
        ServicesTab = new ServicesTabViewModel(this, serviceControl, errors, log, loc);
        BackupsTab = new BackupsTabViewModel(this, backups, paths, dialogs, errors, log, loc);
        VersionsTab = new VersionsTabViewModel(this, versions, dialogs, errors, log, loc);
        ServerLogsTab = new ServerLogsTabViewModel(this, serverLogs, paths, errors, log, loc);

        // ProjectChanged has no subscribers yet, so this first Apply only fills the properties and
        // lists and selects the first server.
        Apply(project);
    }

    public DeployTabViewModel DeployTab { get; }
    public ServicesTabViewModel ServicesTab { get; }
    public BackupsTabViewModel BackupsTab { get; }
    public VersionsTabViewModel VersionsTab { get; }
    public ServerLogsTabViewModel ServerLogsTab { get; }

    /// <summary>项目被编辑/刷新后抛出，供工作区刷新标签与导航。</summary>
    public event EventHandler<ProjectDto>? ProjectChanged;

    /// <summary>
    /// Built from the saved Project, not the edited DisplayName; for example DisplayName "Main" and
    /// Code "LM" give "Main (LM)".
    /// </summary>
    public string Title => Project.DisplayName + " (" + Project.Code + ")";

    /// <summary>
    /// Without a selected server this shows the Env.NoServer text; otherwise it fills the format
    /// with host, OS and app-settings name.
    /// </summary>
    public string SelectedServerSummary
    {
        get
        {
            var s = SelectedServer;
            return s == null
                ? L["Env.NoServer"]
                : string.Format(L["Project.CurrentServerSummary"], s.Host, s.Os, s.AppSettingsName);
        }
    }

    private void Apply(ProjectDto dto)
    {
        Project = dto;
        DisplayName = dto.DisplayName;
        RetentionCount = dto.Settings.RetentionCount;
        HealthTimeoutSeconds = dto.Settings.HealthTimeoutSeconds;
        MigratorTimeoutMinutes = dto.Settings.MigratorTimeoutMinutes;
        BackupBeforeMigrate = dto.Settings.BackupBeforeMigrate;

        // Servers are rebuilt from the new DTO, so the previous selection is matched by Id. If
        // that server is gone, or nothing was selected, the first server is chosen; an empty list
        // leaves null.
        var selectedServerId = SelectedServer?.Id;
        Servers.Clear();
        foreach (var s in dto.Servers) Servers.Add(s);
        SelectedServer = Servers.FirstOrDefault(s => s.Id == selectedServerId) ?? Servers.FirstOrDefault();

        // The component list has no preserved selection.
        Components.Clear();
        foreach (var c in dto.Components) Components.Add(c);
        // Title is computed, so it must be re-announced by hand whenever Project changes.
        OnPropertyChanged(nameof(Title));
        ProjectChanged?.Invoke(this, dto);
    }

    /// <summary>
    /// Begin and End bracket every action, with End in finally, so the busy state always closes.
    /// Exceptions are shown and not rethrown, so the command's task completes normally.
    /// </summary>
    private async Task GuardAsync(string busyText, Func<Task> action)
    {
        _log.Begin(busyText);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _errors.Show(ex);
        }
        finally
        {
            _log.End();
        }
    }

    [RelayCommand]
    private Task SaveProjectAsync() => GuardAsync(L["Common.Busy"], async () =>
    {
        // All four settings are sent together with the name. The returned DTO then overwrites the
        // local copies with whatever the service stored.
        var updated = await _projects.UpdateAsync(Project.Id, new UpdateProjectInput
        {
            DisplayName = DisplayName,
            Settings = new ProjectDeploySettingsDto
            {
                RetentionCount = RetentionCount,
                HealthTimeoutSeconds = HealthTimeoutSeconds,
                MigratorTimeoutMinutes = MigratorTimeoutMinutes,
                BackupBeforeMigrate = BackupBeforeMigrate,
            },
        });
        Apply(updated);
        _log.Report(CommandOutput.Info(L["Project.Saved"]));
    });

    [RelayCommand]
    private Task AddServerAsync() => EditServerAsync(null);

    [RelayCommand]
    private Task EditServerAsync(ServerDto? server) => GuardAsync(L["Common.Busy"], async () =>
    {
        // A null server opens a blank editor; otherwise the editor starts from the existing
        // server. The callbacks let the editor test connections, check services and open a nested
        // prerequisite editor against this project without holding the services itself.
        var editor = server == null
            ? new ServerEditorViewModel(
                L,
                input => _environments.TestConnectionAsync(Project.Id, input, _log),
                (input, prerequisite) => _environments.CheckServiceAsync(Project.Id, input, prerequisite, _log),
                editor => _dialogs.ShowEditor(new PrerequisiteEditorWindow(), editor),
                _errors.Describe)
            : ServerEditorViewModel.From(
                server,
                L,
                input => _environments.TestConnectionAsync(Project.Id, input, _log),
                (input, prerequisite) => _environments.CheckServiceAsync(Project.Id, input, prerequisite, _log),
                editor => _dialogs.ShowEditor(new PrerequisiteEditorWindow(), editor),
                _errors.Describe);
        // A cancelled dialog saves nothing and leaves the page unchanged.
        if (!_dialogs.ShowEditor(new ServerEditorWindow(), editor))
        {
            return;
        }

        // The original server, or null when adding, is passed to ToInput.
        var updated = await _projects.SaveServerAsync(Project.Id, editor.ToInput(server));
        Apply(updated);
    });

    [RelayCommand]
    private Task RemoveServerAsync(ServerDto? server) => GuardAsync(L["Common.Busy"], async () =>
    {
        // A null row or a declined confirmation ends the command with no service call.
        if (server == null || !_dialogs.Confirm(string.Format(L["Server.RemoveConfirm"], server.Name)))
        {
            return;
        }

        var updated = await _projects.RemoveServerAsync(Project.Id, server.Id);
        Apply(updated);
    });

    [RelayCommand]
    private Task AddComponentAsync() => EditComponentAsync(null);

    [RelayCommand]
    private Task EditComponentAsync(ComponentDto? component) => GuardAsync(L["Common.Busy"], async () =>
    {
        // The project code is given to the editor in both the add and the edit case.
        var editor = component == null
            ? new ComponentEditorViewModel(L, Project.Code)
            : ComponentEditorViewModel.From(component, L, Project.Code);
        if (!_dialogs.ShowEditor(new ComponentEditorWindow(), editor))
        {
            return;
        }

        var updated = await _projects.SaveComponentAsync(Project.Id, editor.ToInput());
        Apply(updated);
    });

    [RelayCommand]
    private Task RemoveComponentAsync(ComponentDto? component) => GuardAsync(L["Common.Busy"], async () =>
    {
        if (component == null || !_dialogs.Confirm(string.Format(L["Component.RemoveConfirm"], component.Name)))
        {
            return;
        }

        var updated = await _projects.RemoveComponentAsync(Project.Id, component.Id);
        Apply(updated);
    });

    [RelayCommand]
    private async Task InstallAsync(ProbeRow? row)
    {
        // An explicit row wins over the selection. A missing row also reports the no-server
        // warning.
        row ??= SelectedProbeRow;
        if (row == null || SelectedServer == null)
        {
            _log.Report(CommandOutput.Warning(L["Env.NoServer"]));
            return;
        }

        var vm = new InstallWizardViewModel(
            row.Prerequisite,
            Project.Id,
            SelectedServer.Id,
            _prerequisites,
            _errors,
            _log,
            L);
        // The wizard load runs outside GuardAsync, so it needs its own catch. A failed load shows
        // the error and never opens the dialog.
        try
        {
            await vm.LoadAsync();
        }
        catch (Exception ex)
        {
            _errors.Show(ex);
            return;
        }

        // The dialog's return value is ignored; only vm.Succeeded decides whether to probe again.
        _dialogs.ShowEditor(new InstallWizardWindow(), vm);
        if (vm.Succeeded)
        {
            // The follow-up probe runs inside its own GuardAsync.
            await ProbeAsync();
        }
    }

    [RelayCommand]
    private Task ProbeAsync() => GuardAsync(L["Env.Probe"], async () =>
    {
        if (SelectedServer == null)
        {
            _log.Report(CommandOutput.Warning(L["Env.NoServer"]));
            return;
        }

        // The warning does not stop the probe; it still runs and fills the OS and disk summary.
        if (SelectedServer.Prerequisites.Count == 0)
        {
            _log.Report(CommandOutput.Warning(L["Prereq.NoneConfigured"]));
        }

        // Old results are cleared before the await, so a probe that throws leaves empty fields
        // instead of stale ones.
        ProbeRows.Clear();
        OsSummary = string.Empty;
        DiskFree = string.Empty;
        var result = await _environments.ProbeAsync(Project.Id, SelectedServer.Id, new ProbeInput(), _log);
        OsSummary = string.Format(
            L["Env.OsSummary"],
            result.Os.Name,
            result.Os.Version,
            result.Os.Arch,
            result.Os.Hostname,
            result.Os.User,
            result.Os.IsAdmin ? L["Common.Yes"] : L["Common.No"]);
        // Bytes are divided by 1024 three times. For example, 5368709120 bytes gives "5.0 GB", and
        // a null value shows "-".
        DiskFree = result.DiskFreeBytes is { } bytes
            ? $"{bytes / 1024d / 1024d / 1024d:F1} GB"
            : "-";
        foreach (var r in result.Results)
        {
            ProbeRows.Add(new ProbeRow(r));
        }

        // Rows are listed even for a failed probe. The error is reported only when the probe
        // failed and also carries error text.
        if (!result.IsSuccess && result.Error is not null)
        {
            _log.Report(CommandOutput.Error(result.Error));
        }
    });
}
