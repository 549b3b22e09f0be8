/*
 * XAML markup extension that resolves a localization key once, when the markup is loaded, through
 * the shared Loc instance.
 */
using System.Windows.Markup;

namespace Belrotec.LogiMaster.Deploy.Localization;

/// <summary>{loc:Localize Key=Versions.Refresh}</summary>
[MarkupExtensionReturnType(typeof(string))]
public class LocalizeExtension : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    public LocalizeExtension()
    {
    }

    public LocalizeExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var loc = Loc.Current;
        // Until Loc.Current has been set, the key text itself is returned and shown.
        return loc is null ? Key : loc[Key];
    }
}
