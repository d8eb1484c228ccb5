/*
 * Parses colour text into ImageSharp Rgba32 or HslColor values using the Try pattern. Each method
 * first sets its out values to defaults and returns false on null or blank input. Otherwise it
 * tries its accepted formats in a fixed order and returns at the first one that parses. The
 * regexes are compiled, culture-invariant and anchored with optional surrounding whitespace, so
 * text around a colour makes the match fail.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Render.Graphics;

namespace Peltafen.Core.Parsers;

public static class ColorParser
{
  /// <summary>
  /// The capture accepts any six letters or digits, so a match only counts if int.TryParse with
  /// HexNumber also succeeds. Otherwise parsing falls through to the next format.
  /// </summary>
  public static Regex HtmlRgb6Regex { get; } = new Regex(@"^\s*#([a-zA-Z0-9]{6})\s*$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
  public static Regex HtmlRgb3Regex { get; } = new Regex(@"^\s*#([a-zA-Z0-9]{3})\s*$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
  public static Regex RgbFuncRegex { get; } = new Regex(@"^\s*rgb\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*\)\s*$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
  public static Regex RgbaFuncRegex { get; } = new Regex(@"^\s*rgba\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*([\.0-9]{1,5})\s*\)\s*$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
  public static Regex HslFuncRegex { get; } = new Regex(@"^\s*hsl\(\s*([+-.\d]+)\s*,\s*([+-.\d]+)\s*,\s*([+-.\d]+)\s*\)\s*$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

  public static bool TryParseRgb(string value, out Rgba32 result)
  {
    result = new Rgba32();

    if (string.IsNullOrWhiteSpace(value))
    {
      return false;
    }

    // A plain decimal integer is taken first as a packed colour value. A negative number is
    // reinterpreted through the uint cast instead of being rejected.
    if (int.TryParse(value, out int sqColor))
    {
      result = new Rgba32((uint)sqColor); // sq native, rgba
      return true;
    }

    var match = HtmlRgb6Regex.Match(value);
    if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb6))
    {
      // Each byte is taken from the 24-bit value by shift and mask, and alpha is left at the
      // constructor's default. For example, #FF8000 gives r=255, g=128, b=0.
      result = new Rgba32((byte)((rgb6 >> 16) & 255), (byte)((rgb6 >> 8) & 255), (byte)((rgb6 >> 0) & 255)); // html/css
      return true;
    }

    match = HtmlRgb3Regex.Match(value);
    if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb3))
    {
      // Each hex digit is repeated to fill a byte (nibble << 4 | nibble). For example, #F80
      // becomes r=0xFF, g=0x88, b=0x00.
      result = new Rgba32((byte)(((rgb3 >> 8) & 15) << 4 | ((rgb3 >> 8) & 15)), (byte)(((rgb3 >> 4) & 15) << 4 | ((rgb3 >> 4) & 15)), (byte)(((rgb3 >> 0) & 15) << 4 | ((rgb3 >> 0) & 15))); // html/css
      return true;
    }

    match = RgbFuncRegex.Match(value);
    // The regex allows up to three digits, but byte.TryParse rejects 256 to 999. Such input then
    // fails the rgba pattern too, and the method returns false.
    if (match.Success &&
      byte.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte r) &&
      byte.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte g) &&
      byte.TryParse(match.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte b)
    )
    {
      result = new Rgba32(r, g, b); // css
      return true;
    }

    match = RgbaFuncRegex.Match(value);
    if (match.Success &&
      byte.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte r2) &&
      byte.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte g2) &&
      byte.TryParse(match.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte b2) &&
      float.TryParse(match.Groups[4].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float a)
    )
    {
      // Alpha is a 0 to 1 fraction scaled to a byte and truncated. For example, 0.5 gives
      // (byte)127.5 = 127.
      result = new Rgba32(r2, g2, b2, (byte)(a * 255)); // css
      return true;
    }
    return false;
  }

  public static bool TryParseHsl(string value, out HslColor result)
  {
    result = new HslColor();

    if (string.IsNullOrWhiteSpace(value))
    {
      return false;
    }

    var match = HslFuncRegex.Match(value);
    if (match.Success &&
      double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double h) &&
      double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double s) &&
      double.TryParse(match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double l)
    )
    {
      // Saturation and lightness are read as percentages and stored as fractions, while hue stays
      // as given. For example, hsl(120, 50, 25) gives Hue 120, Saturation 0.5, Lightness 0.25.
      result = new HslColor(h, s / 100d, l / 100d); // css
      return true;
    }

    // Hue=0-360, Saturation=0-100, Lightness=0-100
    value = value.Trim();
    // This fallback accepts a bare "h,s,l" list. Parts that are not integers are silently dropped,
    // so success only needs exactly three integer parts. Values are not range-checked.
    var hsl = value.Split(',').Where(s => int.TryParse(s, out _)).Select(int.Parse).ToArray();
    if (hsl.Length != 3)
    {
      return false;
    }

    result.Hue = hsl[0];
    result.Saturation = (double)hsl[1] / 100;
    result.Lightness = (double)hsl[2] / 100;

    return true;
  }

  public static bool TryParseHsla(string value, out HslColor result, out byte alpha)
  {
    result = new HslColor();
    // On any failure alpha stays 0 and result stays a default HslColor.
    alpha = 0;

    if (string.IsNullOrWhiteSpace(value))
    {
      return false;
    }

    value = value.Trim();
    // This is the same comma-list parsing as TryParseHsl's fallback. Here alpha is a 0 to 255
    // integer, not a 0 to 1 fraction.
    var hsla = value.Split(',').Where(s => int.TryParse(s, out _)).Select(int.Parse).ToArray();
    if (hsla.Length != 4 || hsla[3] < 0 || hsla[3] > 255)
    {
      return false;
    }

    result.Hue = hsla[0];
    result.Saturation = (double)hsla[1] / 100;
    result.Lightness = (double)hsla[2] / 100;
    alpha = (byte)hsla[3];
    return true;
  }
}
