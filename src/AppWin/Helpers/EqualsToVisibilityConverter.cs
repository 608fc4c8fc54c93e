/*
 * Shows an element when the bound value equals the converter parameter, as text: a module panel
 * bound to SelectedModule with the parameter "orders" is visible only on the orders module.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AppWin.Helpers;

public class EqualsToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
