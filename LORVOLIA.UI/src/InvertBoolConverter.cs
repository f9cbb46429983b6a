/*
 * A XAML binding converter that negates a bool in both directions; any non-bool value, including
 * null, becomes false.
 */
using Microsoft.UI.Xaml.Data;

public sealed class InvertBoolConverter : Microsoft.UI.Xaml.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is bool b ? !b : false;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => value is bool b ? !b : false;
}
