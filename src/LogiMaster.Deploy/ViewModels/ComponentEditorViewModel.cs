using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Belrotec.LogiMaster.Deploy.Localization;
using Belrotec.LogiMaster.Deploy.Projects;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

/// <summary>
/// The add/edit dialog of one Component.
/// Editing only makes sense with the Project in context, because the default dll pattern is derived from the code.
/// </summary>
public partial class ComponentEditorViewModel : ViewModelBase
{
    private readonly string _projectCode;

    // While this is set, Kind changes must not overwrite anything that was loaded
    private bool _isLoading;

    public IReadOnlyList<ComponentKind> Kinds { get; } = System.Enum.GetValues<ComponentKind>();

    public ComponentEditorViewModel(Loc loc, string projectCode)
        : base(loc)
    {
        // The project code must be set before ApplyDefaults runs, because the default dll pattern
        // and service name are built from it.
        _projectCode = projectCode;
        ApplyDefaults(overwrite: true);
    }

    [ObservableProperty] private System.Guid? _id;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsService))]
    private ComponentKind _kind = ComponentKind.HttpApiHost;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _entryDllPattern = string.Empty;
    [ObservableProperty] private string _serviceName = string.Empty;
    [ObservableProperty] private string _urls = string.Empty;
    [ObservableProperty] private string _healthPath = string.Empty;
    [ObservableProperty] private bool _isHealthPathEnabled;
    [ObservableProperty] private int _order;

    /// <summary>Jobs have no service, so the service fields must not even be shown.</summary>
    public bool IsService => ComponentConventions.IsService(Kind);

    /// <summary>
    /// Fills empty fields with the convention defaults.
    /// When editing an existing Component, a convention that does not fit is not overwritten.
    /// </summary>
    private void ApplyDefaults(bool overwrite)
    {
        Name = CarryDefault(Name, ComponentConventions.DefaultName(Kind), overwrite);
        EntryDllPattern = CarryDefault(EntryDllPattern, ComponentConventions.DefaultEntryDllPattern(Kind, _projectCode), overwrite);

        // Jobs clear the service fields even when overwrite is false, so switching a saved
        // component to a job drops its saved values.
        if (IsService)
        {
            ServiceName = CarryDefault(ServiceName, ComponentConventions.DefaultServiceName(Kind, _projectCode), overwrite);
            Urls = CarryDefault(Urls, ComponentConventions.DefaultUrls(Kind), overwrite);
            HealthPath = CarryDefault(HealthPath, ComponentConventions.DefaultHealthPath, overwrite);
            if (overwrite) IsHealthPathEnabled = true;
        }
        else
        {
            // Jobs have no service and no URL nor health path
            ServiceName = string.Empty;
            Urls = string.Empty;
            HealthPath = string.Empty;
            IsHealthPathEnabled = false;
        }

        // Only a full overwrite resets Order, so an edited component keeps its saved position.
        if (overwrite) Order = ComponentConventions.DefaultOrder(Kind);
    }

    private static string CarryDefault(string current, string fallback, bool overwrite)
    {
        // Do not overwrite filled fields
        if (!overwrite && !string.IsNullOrWhiteSpace(current)) return current;
        // A blank or whitespace-only value counts as empty. A null fallback becomes an empty
        // string.
        return fallback ?? string.Empty;
    }

    public static ComponentEditorViewModel From(ComponentDto dto, Loc loc, string projectCode)
    {
        // _isLoading comes first so that assigning Kind does not run ApplyDefaults. A saved health
        // path that is empty or just "/" loads as disabled.
        var vm = new ComponentEditorViewModel(loc, projectCode)
        {
            _isLoading = true,
            Id = dto.Id,
            Kind = dto.Kind,
            Name = dto.Name,
            EntryDllPattern = dto.EntryDllPattern ?? string.Empty,
            ServiceName = dto.ServiceName ?? string.Empty,
            Urls = dto.Urls ?? string.Empty,
            HealthPath = dto.HealthPath ?? string.Empty,
            IsHealthPathEnabled = !string.IsNullOrWhiteSpace(dto.HealthPath)
                                  && dto.HealthPath.Trim() != "/",
            Order = dto.Order,
        };
        // Loading ends before the default pass so later Kind switches recompute. The defaults only
        // fill blanks, so a filled-in default health path stays disabled.
        vm._isLoading = false;
        // When the saved value would otherwise be empty, carry over the convention default
        vm.ApplyDefaults(overwrite: false);
        return vm;
    }

    public SaveComponentInput ToInput() => new()
    {
        Id = Id,
        Name = Name,
        Kind = Kind,
        EntryDllPattern = EntryDllPattern,
        ServiceName = IsService ? ServiceName : null,
        Urls = IsService ? Urls : null,
        HealthPath = IsService && IsHealthPathEnabled && !string.IsNullOrWhiteSpace(HealthPath)
            ? HealthPath.Trim()
            : null,
        Order = Order,
    };

    /// <summary>Recalculate the default when switching the kind.</summary>
    partial void OnKindChanged(ComponentKind value)
    {
        if (_isLoading) return; // While loading, From applies the defaults itself
        // A new component takes every default of the new kind. A saved one (Id set) only has its
        // blank fields filled.
        ApplyDefaults(overwrite: !Id.HasValue);
    }
}
