using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Peltafen.AvaloniaApp.Converters;

// A nullable value shown as text: empty text is null, other text is parsed into the value's type.
public class NullableConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        System.Convert.ToString(value, culture) ?? "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or whitespace-only text gives null, so clearing the box clears the value.
        if (value is not string text || string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            // ChangeType cannot target Nullable<T> itself, so it converts to the underlying type:
            // int for int?.
            return System.Convert.ChangeType(text, Nullable.GetUnderlyingType(targetType) ?? targetType, culture);
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            // Only parse and overflow errors become a validation error on the binding. Any other
            // exception propagates.
            return new BindingNotification(e, BindingErrorType.DataValidationError);
        }
    }
}
