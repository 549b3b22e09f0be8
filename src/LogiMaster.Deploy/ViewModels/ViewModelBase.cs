/*
 * Base for view models: property change notification plus the shared localizer, exposed as L for
 * bindings and code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Belrotec.LogiMaster.Deploy.Localization;

namespace Belrotec.LogiMaster.Deploy.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    protected ViewModelBase(Loc loc)
    {
        L = loc;
    }

    public Loc L { get; }
}
