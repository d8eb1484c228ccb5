/*
 * Parses color strings into RGB or HSL values using the try-pattern, so each method returns false
 * and leaves the out value at its default when the input does not fit. RGB accepts six- or
 * three-digit hex after '#'. The HSL forms take comma-separated integers, with saturation and
 * lightness given as percentages.
 */
using System.Globalization;
using System.Linq;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Render.Graphics;

namespace Peltafen.Core.Stylesheets;

public static class ColorParser
{
	public static bool TryParseRgb(string? value, out Rgba32 result)
	{
		result = default;

		if (string.IsNullOrWhiteSpace(value))
		{
			return false;
		}

		value = value.Trim();

		// Six hex digits map straight to bytes; for example "#1a2b3c" gives red 0x1a, green 0x2b
		// and blue 0x3c.
		if (value.StartsWith("#") && value.Length == 7 && int.TryParse(value[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
		{
			result = new Rgba32((byte)((hex >> 16) & 0x0FF), (byte)((hex >> 8) & 0x0FF), (byte)(hex & 0x0FF));
			return true;
		}
		
		if (value.StartsWith("#") && value.Length == 4 && int.TryParse(value[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex))
		{
			// Each short-form nibble is copied into both halves of its byte; for example "#1a2"
			// gives red 0x11, green 0xaa and blue 0x22.
			result = new Rgba32((byte)(((hex >> 8) & 0x0F) << 4 | ((hex >> 8) & 0x0f)), (byte)(((hex >> 4) & 0x0F) << 4 | ((hex >> 4) & 0x0f)), (byte)(((hex >> 0) & 0x0F) << 4 | ((hex >> 0) & 0x0f)));
			return true;
		}

		return false;
	}

	public static bool TryParseHsl(string? value, out HslColor result)
	{
		result = default;

		if (string.IsNullOrWhiteSpace(value))
		{
			return false;
		}

		value = value.Trim();
		// Entries that are not integers are dropped rather than failing the parse, so "10,x,20,30"
		// still gives three components.
		var components = value.Split(',').Where(s => int.TryParse(s, out var _)).Select(int.Parse).ToArray();

		if (components.Length != 3)
		{
			return false;
		}

		result.Hue = components[0];
		result.Saturation = components[1] / 100.0;
		result.Lightness = components[2] / 100.0;

		return true;
	}

	public static bool TryParseHsla(string? value, out HslColor result, out byte alpha)
	{
		result = default;
		alpha = 0;

		if (string.IsNullOrWhiteSpace(value))
		{
			return false;
		}

		value = value.Trim();
		var components = value.Split(',').Where(s => int.TryParse(s, out var _)).Select(int.Parse).ToArray();

		// The fourth component is the alpha byte and must lie between 0 and 255 inclusive.
		if (components.Length != 4 || components[3] < 0 || components[3] > 255)
		{
			return false;
		}

		result.Hue = components[0];
		result.Saturation = components[1] / 100.0;
		result.Lightness = components[2] / 100.0;
		alpha = (byte)components[3];

		return true;
	}
}
