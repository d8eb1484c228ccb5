using System;
using System.Globalization;
using Avalonia.Data.Converters;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.AvaloniaApp.Converters;

// Shows a colour as "#RRGGBB".
public class ColorToRgbHexConverter : IValueConverter
{
    /// <summary>
    /// ToHex gives "RRGGBBAA", so the first six characters drop the alpha. Values that are not
    /// Rgba32 give null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Rgba32 color ? "#" + color.ToHex()[..6] : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
