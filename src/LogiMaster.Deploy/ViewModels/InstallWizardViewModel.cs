using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belrotec.LogiMaster.Deploy.Channels;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Prerequisites;
using Belrotec.LogiMaster.Deploy.Services;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

/// <summary>One row of a package choice. Holds the catalog dto and whether it is available locally.</summary>
public sealed class PackageChoice
{
    public PackageChoice(CatalogEntryDto dto, string localLabel)
    {
        Dto = dto;
        Display = $"{dto.Version}  {dto.FileName}  {localLabel}";
    }

    public CatalogEntryDto Dto { get; }
    public string Display { get; }
}

/// <summary>One installer argument row.</summary>
public partial class InstallOptionRow : ObservableObject
{
    public InstallOptionRow(InstallOptionDto dto, string label)
    {
        Dto = dto;
        // The " *" suffix marks required rows. InstallAsync strips it again to name a missing
        // option.
        Label = label + (dto.IsRequired ? " *" : string.Empty);
        // A default value counts as entered, so a required option that has a default does not
        // block installing.
        _value = dto.DefaultValue ?? string.Empty;
    }

    public InstallOptionDto Dto { get; }
    public string Key => Dto.Key;

    /// <summary>Shown on the form. Required items carry a trailing <c> *</c>.</summary>
    public string Label { get; }

    [ObservableProperty] private string _value;
}

/// <summary>Corresponds to the Windows screen that asks the installer options.</summary>
/// <remarks>
/// There are exactly two choices: the package and the installer argument value set.
/// No server path, no local path, no argument editor.
/// </remarks>
public partial class InstallWizardViewModel : ViewModelBase
{
    private readonly IPrerequisiteAppService _service;
    private readonly ErrorPresenter _errors;
    private readonly LogPaneViewModel _log;
    private readonly System.Guid _projectId;
    private readonly System.Guid _serverId;

    public InstallWizardViewModel(
        Prerequisite prerequisite,
        System.Guid projectId,
        System.Guid serverId,
        IPrerequisiteAppService service,
        ErrorPresenter errors,
        LogPaneViewModel log,
        Loc loc)
        : base(loc)
    {
        Prerequisite = prerequisite;
        _projectId = projectId;
        _serverId = serverId;
        _service = service;
        _errors = errors;
        _log = log;
    }

    public Prerequisite Prerequisite { get; }
    public string Title => string.Format(this.L["Install.Title"], Prerequisite);

    public ObservableCollection<PackageChoice> Packages { get; } = new();
    public ObservableCollection<InstallOptionRow> Options { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanInstall))] private PackageChoice? _selectedPackage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanInstall))] private bool _isBusy;
    [ObservableProperty] private string _result = string.Empty;

    /// <summary>Turns the result notice red when it failed.</summary>
    [ObservableProperty] private bool _resultIsError;

    /// <summary>On success the screen can be closed immediately.</summary>
    [ObservableProperty] private bool _succeeded;

    /// <summary>Fills the package choice and the installer argument value set.</summary>
    public async Task LoadAsync()
    {
        var plan = await _service.GetInstallPlanAsync(_projectId, _serverId, Prerequisite);

        // Both lists are cleared so that a repeated load replaces the rows instead of appending to
        // them.
        Packages.Clear();
        foreach (var package in plan.Packages)
            Packages.Add(new PackageChoice(
                package,
                package.IsLocallyAvailable ? this.L["Install.LocalAvailable"] : this.L["Install.NotLocal"]));

        // This is null when there are no packages, which keeps CanInstall false.
        SelectedPackage = Packages.FirstOrDefault();

        // Each entered value may lock or unlock the Install button, and so may the new rows.
        Options.Clear();
        foreach (var option in plan.Options)
        {
            var row = new InstallOptionRow(option, this.L[option.LabelKey]);
            row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanInstall));
            Options.Add(row);
        }

        OnPropertyChanged(nameof(CanInstall));
    }

    /// <summary>The Install button activates once a package exists and every required option is entered.</summary>
    public bool CanInstall => SelectedPackage is not null
                              && !IsBusy
                              && Options.All(o => !o.Dto.IsRequired || !string.IsNullOrWhiteSpace(o.Value));

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Repeats the checks of CanInstall, so the service is never called without a package or a
        // required value.
        if (SelectedPackage is null)
        {
            Result = this.L["Install.NoPackage"];
            ResultIsError = true;
            return;
        }

        // Check the required arguments first (do not start with an empty value)
        var missing = Options.FirstOrDefault(o => o.Dto.IsRequired && string.IsNullOrWhiteSpace(o.Value));
        if (missing is not null)
        {
            // TrimEnd removes every trailing '*' and space, including any that belong to the label
            // itself.
            Result = string.Format(this.L["Install.MissingOption"], missing.Label.TrimEnd('*', ' '));
            ResultIsError = true;
            return;
        }

        // Busy is raised and the old result cleared before the await, so CanInstall stays false
        // during the call.
        IsBusy = true;
        Result = string.Empty;
        _log.Begin(string.Format(this.L["Install.Installing"], Prerequisite));
        try
        {
            var result = await _service.InstallAsync(
                _projectId,
                _serverId,
                new InstallInput
                {
                    Prerequisite = Prerequisite,
                    CatalogId = SelectedPackage.Dto.Id,
                    Options = Options.ToDictionary(o => o.Key, o => o.Value),
                },
                _log);

            ResultIsError = !result.IsSuccess;
            Succeeded = result.IsSuccess;
            Result = result.IsSuccess
                ? string.Format(this.L["Install.Succeeded"], Prerequisite, result.Version, result.DurationSeconds)
                : string.Format(this.L["Install.Failed"], result.FailedStep, result.Error);
        }
        catch (System.Exception e)
        {
            // After an exception Result stays empty and Succeeded is not set.
            _errors.Show(e);
        }
        finally
        {
            // Runs in every case, so each Begin is paired with an End and the form unlocks again.
            IsBusy = false;
            _log.End();
        }
    }
}
