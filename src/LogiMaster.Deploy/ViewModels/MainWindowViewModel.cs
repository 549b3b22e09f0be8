/*
 * Drives the main window by keeping the sidebar's project list, the selected project and the page
 * shown for it in step. InitializeAsync and the new and delete commands fetch the list through the
 * project service, refill Projects and then set SelectedProject. The generated change handler for
 * SelectedProject builds a ProjectPageViewModel that shares this class's services and log pane.
 * When a page reports an edited project, its DTO is swapped into the list in place, so no reload
 * is needed. Failures in these flows are passed to ErrorPresenter instead of propagating.
 */
namespace Belrotec.LogiMaster.Deploy.ViewModels;

using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrotec.LogiMaster.Deploy.Backups;
using Belrotec.LogiMaster.Deploy.Deployments;
using Belrotec.LogiMaster.Deploy.Environments;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Packages;
using Belrotec.LogiMaster.Deploy.Projects;
using Belrotec.LogiMaster.Deploy.Prerequisites;
using Belrotec.LogiMaster.Deploy.Services;
using Belrotec.LogiMaster.Deploy.ServerLogs;
using Belrotec.LogiMaster.Deploy.Versions;
using Volo.Abp.DependencyInjection;

public partial class MainWindowViewModel : ViewModelBase, ITransientDependency
{
    private readonly IProjectAppService _projects;
    private readonly IEnvironmentAppService _environments;
    private readonly IPackageAppService _packages;
    private readonly IDeploymentAppService _deployments;
    private readonly IServiceControlAppService _serviceControl;
    private readonly IPrerequisiteAppService _prerequisites;
    private readonly IBackupAppService _backups;
    private readonly IVersionAppService _versions;
    private readonly IServerLogAppService _serverLogs;
    private readonly LocalPaths _paths;
    private readonly DialogService _dialogs;
    private readonly ErrorPresenter _errors;
    private readonly UpdateService _updates;
    /// <summary>
    /// True only while the ProjectChanged handler swaps a DTO; OnSelectedProjectChanged ignores a
    /// null selection while it is set.
    /// </summary>
    private bool _isReplacingProject;

    public MainWindowViewModel(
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
        UpdateService updates,
        LogPaneViewModel log,
        Loc loc)
        : base(loc)
    {
        _updates = updates;
        _projects = projects;
        _environments = environments;
        _packages = packages;
        _deployments = deployments;
        _serviceControl = serviceControl;
        _prerequisites = prerequisites;
        _backups = backups;
        _versions = versions;
        _serverLogs = serverLogs;
        _paths = paths;
        _dialogs = dialogs;
        _errors = errors;
        Log = log;
    }

    public string Title => L["AppTitle"];

    public string VersionText => string.Format(L["Update.Version"], UpdateService.CurrentVersion);

    /// <summary>Checks for updates on demand.</summary>
    [RelayCommand]
    private Task CheckUpdateAsync() => _updates.CheckAndPromptAsync(false);

    /// <summary>
    /// Refilled by ReloadProjectsAsync and updated one item at a time by the ProjectChanged
    /// handler.
    /// </summary>
    public ObservableCollection<ProjectDto> Projects { get; } = new();

    [ObservableProperty]
    private ProjectDto? _selectedProject;

    [ObservableProperty]
    private ProjectPageViewModel? _currentPage;

    public LogPaneViewModel Log { get; }

    /// <summary>Loads the project list on window open.</summary>
    public async Task InitializeAsync()
    {
        try
        {
            await ReloadProjectsAsync(select: null);
        }
        catch (Exception ex)
        {
            _errors.Show(ex);
        }
    }

    private async Task ReloadProjectsAsync(Guid? select)
    {
        // The list is fetched before clearing, so a failed fetch leaves the current list
        // untouched.
        var list = await _projects.GetListAsync();
        Projects.Clear();
        foreach (var p in list)
        {
            Projects.Add(p);
        }

        // Select the requested project after a reload (e.g. right after Add), else the first one.
        SelectedProject = Projects.FirstOrDefault(p => p.Id == select) ?? Projects.FirstOrDefault();
    }

    [RelayCommand]
    private async Task NewProjectAsync()
    {
        try
        {
            var vm = new NewProjectViewModel(L);
            // A false result means the editor was cancelled, so nothing is created.
            if (!_dialogs.ShowEditor(new Views.Dialogs.NewProjectWindow(), vm))
            {
                return;
            }

            var created = await _projects.CreateAsync(vm.ToInput());
            // Passing the new Id selects the new project; if that Id is not in the fresh list, the
            // first project is selected instead.
            await ReloadProjectsAsync(select: created.Id);
        }
        catch (Exception ex)
        {
            _errors.Show(ex);
        }
    }

    [RelayCommand]
    private async Task DeleteProjectAsync()
    {
        // With nothing selected the command exits without asking for confirmation.
        if (SelectedProject is null)
        {
            return;
        }

        try
        {
            if (!_dialogs.Confirm(string.Format(L["Project.DeleteConfirm"], SelectedProject.Code)))
            {
                return;
            }

            await _projects.DeleteAsync(SelectedProject.Id);
            // The page of the deleted project is dropped before the reload, which then selects the
            // first remaining project, or leaves the page null if the list is empty.
            CurrentPage = null;
            await ReloadProjectsAsync(select: null);
        }
        catch (Exception ex)
        {
            _errors.Show(ex);
        }
    }

    /// <summary>
    /// A null selection clears the page, except during a DTO swap, where a null is ignored so the
    /// open page survives.
    /// </summary>
    partial void OnSelectedProjectChanged(ProjectDto? value)
    {
        if (value is null && _isReplacingProject)
        {
            return;
        }

        if (value is null)
        {
            CurrentPage = null;
            return;
        }

        // Projects are matched by Id, not by reference, so re-selecting a swapped DTO with the
        // same Id keeps the page and its state.
        if (CurrentPage?.Project.Id == value.Id)
        {
            // The same project is already shown; keep its page.
            return;
        }

        // Each page receives the same service instances and the shared Log pane, so its output
        // goes to the same console.
        var page = new ProjectPageViewModel(
            value, _projects, _environments, _packages, _deployments, _serviceControl,
            _prerequisites, _backups, _versions, _serverLogs, _paths, _dialogs, _errors, Log, L);

        page.ProjectChanged += (_, dto) =>
        {
            // Keep the sidebar in sync without reloading. Data swap, not navigation - guarded so the
            // transient null selection caused by the replacement doesn't close the page.
            var index = Projects.ToList().FindIndex(p => p.Id == dto.Id);
            // An Id not found in the sidebar list is ignored, so the list and the selection stay
            // unchanged.
            if (index < 0)
            {
                return;
            }

            // The flag must be set before the list item is replaced, because the swap may clear
            // the selection first.
            _isReplacingProject = true;
            try
            {
                Projects[index] = dto;
                SelectedProject = dto;
            }
            finally
            {
                // Reset in finally, so an exception thrown during the swap cannot leave null
                // selections ignored afterwards.
                _isReplacingProject = false;
            }
        };

        CurrentPage = page;
    }
}
