/*
 * Converts between decimal view-model values and double-typed control values in Avalonia bindings.
 * Convert widens a decimal to double for double or double? targets. ConvertBack casts the double
 * to decimal and, when a step parameter arrives as a decimal or a string, rounds to a multiple of
 * that step with MathNet's RoundToMultiple. A null value becomes null, and an unsupported value
 * type, target type or parameter type throws NotSupportedException.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using MathNet.Numerics;

namespace Peltafen.AvaloniaApp.Converters;

public class DecimalDoubleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return null;
        }

        if (!(value is decimal))
        {
            throw new NotSupportedException("Value is not decimal");
        }

        decimal dec = (decimal)value;
        if (targetType == typeof(double?))
        {
            return (double)dec;
        }

        if (targetType == typeof(double))
        {
            return (double)dec;
        }

        throw new NotSupportedException("Target type is not double");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return null;
        }

        if (!(value is double))
        {
            throw new NotSupportedException("Value is not double");
        }

        double num = (double)value;
        if (parameter is string pstr)
        {
            // A string parameter, as XAML supplies it, is parsed with the invariant culture so
            // "0.25" reads alike in every locale; text that isn't a number makes decimal.Parse
            // throw.
            parameter = decimal.Parse(pstr, CultureInfo.InvariantCulture);
        }

        if (parameter is decimal)
        {
            decimal num2 = (decimal)parameter;
            if (targetType == typeof(decimal?))
            {
                decimal? num3 = (decimal?)num;
                object result;
                if (!num3.HasValue)
                {
                    decimal? num4 = null;
                    result = num4;
                }
                else
                {
                    // Example: value 1.3 with parameter "0.25" becomes 1.3m, then 1.25.
                    result = num3.GetValueOrDefault().RoundToMultiple(num2);
                }

                return (decimal?)result;
            }

            if (targetType == typeof(decimal))
            {
                // Casting a double to decimal throws OverflowException for NaN, infinities or
                // values beyond decimal's range.
                return ((decimal)num).RoundToMultiple(num2);
            }
        }
        else
        {
            if (!(parameter is null))
            {
                throw new NotSupportedException("Invalid parameter type");
            }

            if (targetType == typeof(decimal?))
            {
                return (decimal)num;
            }

            if (targetType == typeof(decimal))
            {
                return (decimal)num;
            }
        }

        // Also reached when a decimal step is given but the target is neither decimal nor
        // decimal?.
        throw new NotSupportedException("Target type is not decimal");
    }
}
