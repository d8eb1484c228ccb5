/*
 * Converts between RGB bytes and HSL, with hue in degrees and saturation and lightness between 0
 * and 1. It also adds extension methods that apply these conversions to Rgba32 values. HslToRgb
 * calls Hue2Rgb to turn each hue offset into a channel value. RgbToHsl works the other way,
 * starting from the largest and smallest channels.
 */
using SixLabors.ImageSharp.Processing;
using System;
using System.Linq;

namespace Peltafen.Core.Render.Graphics
{
    public static class HslColorConverter
    {
        /// <summary>
        /// Hue, saturation and lightness that fall out of range are clamped, not wrapped, so 400
        /// degrees acts as 360. Channels are truncated, not rounded. For example, h 0, s 1, l 0.5
        /// gives q 1 and p 0, which yields red 255, green 0 and blue 0.
        /// </summary>
        public static (byte, byte, byte) HslToRgb(double h, double s, double l)
        {
            //convert hue from degrees to 0-1
            h /= 360.0;

            //clamp values which are going out of bonds
            if(h < 0) 
                h = 0;

            if (l < 0)
                l = 0;

            if (s < 0)
                s = 0;

            if (h > 1)
                h = 1;

            if (l > 1)
                l = 1;

            if (s > 1)
                s = 1;

            //if saturation is 0, the color is a shade of grey
            int r, g, b;
            if (s == 0)
            {
                r = (int)(l * 255.0);
                g = (int)(l * 255.0);
                b = (int)(l * 255.0);
            }
            //if saturation > 0, more complex calculations are needed
            else
            {

                double q;
                if (l < 0.5)
                {
                    q = l * (1.0 + s);
                }
                else
                {
                    q = l + s - (s * l);
                }

                double p = 2.0 * l - q;

                r = (int)(255.0 * Hue2Rgb(p, q, h + (1.0 / 3.0)));
                g = (int)(255.0 * Hue2Rgb(p, q, h));
                b = (int)(255.0 * Hue2Rgb(p, q, h - (1.0 / 3.0)));
            }

            return ((byte)r, (byte)g, (byte)b);
        }

        /// <summary>
        /// Wraps vH into 0 to 1, then interpolates between v1 and v2 in four pieces: rising below
        /// 1/6, flat at v2 below 1/2, falling below 2/3, and v1 after that. The checks depend on
        /// this order.
        /// </summary>
        private static double Hue2Rgb(double v1, double v2, double vH)
        {
            if (vH < 0)
                vH += 1;

            if (vH > 1)
                vH -= 1;

            if ((6 * vH) < 1)
                return (v1 + (v2 - v1) * 6 * vH);

            if ((2 * vH) < 1)
                return v2;

            if ((3 * vH) < 2)
                return (v1 + (v2 - v1) * ((2.0 / 3.0) - vH) * 6);

            return v1;
        }

        /// <summary>
        /// Inputs are on a 0 to 255 scale and are clamped after scaling. Red is tested first, so
        /// when channels tie for the largest value the red formula is used. For pure red, max is 1,
        /// min is 0, l is 0.5 and s is 1; deltaB equals deltaG, so the hue is 0.
        /// </summary>
        public static HslColor RgbToHsl(int r, int g, int b)
        {
            double red = r / 255.0;
            double green = g / 255.0;
            double blue = b / 255.0;

            if (red < 0)
                red = 0;

            if (green < 0)
                green = 0;

            if (blue < 0)
                blue = 0;

            if (red > 1)
                red = 1;

            if (green > 1)
                green = 1;

            if (blue > 1)
                blue = 1;

            double min = Math.Min(red, Math.Min(green, blue));
            double max = Math.Max(red, Math.Max(green, blue));
            double delta = max - min;
            double h = 0.0;
            double s = 0.0;

            double l = (max + min) / 2.0;

            if (delta == 0)
            {
                h = 0.0;
                s = 0.0;
            }
            else
            {
                s = (l < 0.5) ? (delta / (max + min)) : (delta / (2.0 - max - min));

                double deltaR = (((max - red) / 6.0) + (delta / 2.0)) / delta;
                double deltaG = (((max - green) / 6.0) + (delta / 2.0)) / delta;
                double deltaB = (((max - blue) / 6.0) + (delta / 2.0)) / delta;

                if (red == max)
                {
                    h = deltaB - deltaG;
                }
                else if (green == max)
                {
                    h = ((1.0 / 3.0) + deltaR) - deltaB;
                }
                else if (blue == max)
                {
                    h = ((2.0 / 3.0) + deltaG) - deltaR;
                }

                if (h < 0)
                    h += 1;

                if (h > 1)
                    h -= 1;
            }

            return new HslColor(h * 360.0, s, l);
        }

        /// <summary>
        /// Alpha is dropped, so only the color channels take part.
        /// </summary>
        public static HslColor ToHsl(this SixLabors.ImageSharp.PixelFormats.Rgba32 value)
        {
            return RgbToHsl(value.R, value.G, value.B);
        }

        /// <summary>
        /// Alpha is passed through unchanged and defaults to fully opaque.
        /// </summary>
        public static SixLabors.ImageSharp.PixelFormats.Rgba32 ToRgba32(this HslColor value, byte alpha = 255)
        {
            (byte r, byte g, byte b) = HslToRgb(value.Hue, value.Saturation, value.Lightness);
            return new SixLabors.ImageSharp.PixelFormats.Rgba32(r, g, b, alpha);
        }
    }
}
