/*
 * Binding converter that hides an element when the bound value is true and shows it for false,
 * null or any other value.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Belrotec.LogiMaster.Deploy.Converters;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Only Collapsed maps back to true; Hidden and Visible both give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility.Collapsed;
}
