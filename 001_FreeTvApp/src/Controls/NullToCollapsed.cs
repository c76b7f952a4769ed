using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FreeTv.App.Controls;

/// <summary>Shows its host while the bound value is something, collapses it while there
/// is nothing — one binding instead of two opposite triggers.</summary>
[ValueConversion(typeof(object), typeof(Visibility))]
internal sealed class NullToCollapsed : IValueConverter
{
    /// <summary>
    /// Any non-null value, including an empty string or zero, counts as something.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// One-way only; a two-way binding through this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
