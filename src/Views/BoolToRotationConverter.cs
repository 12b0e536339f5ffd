using System.Globalization;
using System.Windows.Data;

namespace IxmeVel.Windows.Views;

/// <summary>
/// Turns a section's expanded flag into its chevron's angle: pointing up when expanded, down when
/// collapsed.
/// </summary>
public sealed class BoolToRotationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? 180.0 : 0.0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
