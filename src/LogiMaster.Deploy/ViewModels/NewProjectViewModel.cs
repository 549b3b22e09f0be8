/*
 * Holds the code and display name typed for a new project as bindable properties, and ToInput
 * copies both into a fresh CreateProjectInput.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Projects;


namespace Belrotec.LogiMaster.Deploy.ViewModels;

public partial class NewProjectViewModel : ViewModelBase
{
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;

    public NewProjectViewModel(Loc loc) : base(loc) { }

    public CreateProjectInput ToInput() => new() { Code = Code, DisplayName = DisplayName };
}
