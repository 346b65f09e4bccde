// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.Colors: only what the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// These numbers differ from AutoCAD's, where ByLayer is 192, ByBlock 193, ByColor 194 and
    /// ByAci 195. Any code that casts or stores the number sees different values.
    /// </summary>
    public enum ColorMethod
    {
        ByBlock,
        ByLayer,
        ByColor,
        ByAci
    }

    /// <summary>A colour given either by an index of the 256-colour palette or by red, green and blue.</summary>
    public sealed class Color
    {
        private readonly byte r, g, b;

        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method; colorIndex = index; r = red; g = green; b = blue;
        }

        private readonly short colorIndex;

        public ColorMethod ColorMethod { get; }

        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index, 0, 0, 0);
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);

        /// <summary>The palette index; for an RGB colour the nearest palette entry.</summary>
        public short ColorIndex
        {
            get
            {
                if (ColorMethod != ColorMethod.ByColor) return colorIndex;
                short best = 1; int bestDistance = int.MaxValue;
                for (short i = 1; i < 256; i++)
                {
                    var c = Palette(i);
                    int d = (c.R - r) * (c.R - r) + (c.G - g) * (c.G - g) + (c.B - b) * (c.B - b);
                    if (d < bestDistance) { bestDistance = d; best = i; }
                }
                return best;
            }
        }

        public System.Drawing.Color ColorValue => ColorMethod == ColorMethod.ByColor ? System.Drawing.Color.FromArgb(r, g, b) : Palette(colorIndex);

        // The palette: 1-9 fixed colours; 10-249 run round the hue circle in 15-degree steps, ten shades
        // each (even shades full, odd half saturation; brightness falling in pairs); 250-255 greys.
        private static System.Drawing.Color Palette(int index)
        {
            switch (index)
            {
                case 1: return System.Drawing.Color.FromArgb(255, 0, 0);
                case 2: return System.Drawing.Color.FromArgb(255, 255, 0);
                case 3: return System.Drawing.Color.FromArgb(0, 255, 0);
                case 4: return System.Drawing.Color.FromArgb(0, 255, 255);
                case 5: return System.Drawing.Color.FromArgb(0, 0, 255);
                case 6: return System.Drawing.Color.FromArgb(255, 0, 255);
                case 8: return System.Drawing.Color.FromArgb(128, 128, 128);
                case 9: return System.Drawing.Color.FromArgb(192, 192, 192);
            }
            if (index >= 10 && index <= 249)
            {
                double hue = (index / 10 - 1) * 15.0, value = new[] { 1.0, 1.0, 0.65, 0.65, 0.5, 0.5, 0.3, 0.3, 0.15, 0.15 }[index % 10];
                double saturation = index % 2 == 0 ? 1.0 : 0.5;
                return FromHsv(hue, saturation, value);
            }
            if (index >= 250 && index <= 255)
            {
                int grey = (int)Math.Round(51 + (index - 250) * 204.0 / 5);
                return System.Drawing.Color.FromArgb(grey, grey, grey);
            }
            return System.Drawing.Color.FromArgb(255, 255, 255);
        }

        private static System.Drawing.Color FromHsv(double hue, double saturation, double value)
        {
            double c = value * saturation, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = value - c;
            double rr, gg, bb;
            if (hue < 60) { rr = c; gg = x; bb = 0; }
            else if (hue < 120) { rr = x; gg = c; bb = 0; }
            else if (hue < 180) { rr = 0; gg = c; bb = x; }
            else if (hue < 240) { rr = 0; gg = x; bb = c; }
            else if (hue < 300) { rr = x; gg = 0; bb = c; }
            else { rr = c; gg = 0; bb = x; }
            return System.Drawing.Color.FromArgb((int)Math.Round((rr + m) * 255), (int)Math.Round((gg + m) * 255), (int)Math.Round((bb + m) * 255));
        }
    }
}
