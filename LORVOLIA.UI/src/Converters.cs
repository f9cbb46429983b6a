using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

/// <summary>Always yields the same near-black brush, whatever the bound value.</summary>
public sealed class DarkBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // A new brush is created on every call, fully opaque with each channel at 25.
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, 25, 25, 25));
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>True → Visible, false → Collapsed; a positive int or any other
/// non-null value counts as true. Supports ConverterParameter = "Invert".</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // A bool is used as is, an int is true only above zero (0 and -3 give false), and anything
        // else is true unless null.
        var flag = value is bool b
            ? b
            : value is int i
                ? i > 0
                : value is not null;

        // The parameter match ignores case, so "Invert" and "INVERT" both flip the result.
        if (parameter?.ToString()?.ToLowerInvariant() == "invert")
        {
            flag = !flag;
        }

        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
