using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;

namespace Belrotec.LogiMaster.Deploy.Localization;

/// <summary>
/// Single localization entry point for view models and code-behind, backed by
/// ABP's localization system. XAML uses {loc:Localize Key=...} against
/// <see cref="Current"/>.
/// </summary>
public class Loc : ISingletonDependency
{
    private readonly IStringLocalizer<DeployResource> _localizer;

    /// <summary>
    /// Read by the XAML markup extension. Until it is assigned, markup shows raw keys.
    /// </summary>
    public static Loc? Current { get; set; }

    public Loc(IStringLocalizer<DeployResource> localizer)
    {
        _localizer = localizer;
    }

    public string this[string key] => _localizer[key];

    /// <summary>
    /// Arguments are substituted by the localizer itself rather than by string.Format on the
    /// looked-up text.
    /// </summary>
    public string Format(string key, params object[] args) => _localizer[key, args];
}
