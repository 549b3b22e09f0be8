// Stand-in for the WPF-UI package (not served by the registry): FluentWindow as a plain Window,
// so the windows that derive from it build and run without the package's Fluent styling.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>The WPF-UI window base; here it adds nothing to <see cref="Window"/>.</summary>
public class FluentWindow : Window
{
}
