/*
 * Converts a bool binding value to Visible or Collapsed and back. Invert flips the result in both
 * directions, so the two conversions stay symmetric.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Drametia.Converters;

public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Null or any non-bool value counts as false.
        var isTrue = value is bool b && b;
        if (Invert)
        {
            isTrue = !isTrue;
        }

        return isTrue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        var isVisible = value is Visibility v && v == Visibility.Visible;
        return Invert ? !isVisible : isVisible;
    }
}
