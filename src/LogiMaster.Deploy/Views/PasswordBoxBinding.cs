using System.Windows;
using System.Windows.Controls;

namespace Belrotec.LogiMaster.Deploy.Views;

/// <summary>
/// PasswordBox.Password is not a dependency property and cannot be bound; this attached property
/// carries the text both ways, so password fields bind to the view models' string properties.
/// </summary>
public static class PasswordBoxBinding
{
    /// <summary>
    /// Defaults to null, so even an empty bound value counts as a change and hooks the box up.
    /// </summary>
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
        "Password", typeof(string), typeof(PasswordBoxBinding),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    public static string GetPassword(DependencyObject d) => (string)d.GetValue(PasswordProperty);

    public static void SetPassword(DependencyObject d, string value) => d.SetValue(PasswordProperty, value);

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box)
        {
            return;
        }

        // Unhooked while the box is written, so the write does not echo back to the source.
        box.PasswordChanged -= OnBoxPasswordChanged;
        var text = e.NewValue as string ?? string.Empty;
        if (box.Password != text)
        {
            box.Password = text;
        }

        box.PasswordChanged += OnBoxPasswordChanged;
    }

    private static void OnBoxPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        SetPassword(box, box.Password);
    }
}
