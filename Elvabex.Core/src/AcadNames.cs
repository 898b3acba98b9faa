using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Elvabex.Core
{
    /// <summary>Names, texts and colours as AutoCAD takes them: layer names, MText contents,
    /// ACI colours, line weights and transparency. Plain values only; no document is touched.</summary>
    public static class AcadNames
    {

        /// <summary>The layer of the sources and warnings text under an import.</summary>
        public const string AttributionLayer = "ELVABEX-מקורות";

        /// <summary>The layer of the project tables.</summary>
        public const string TablesLayer = "ELVABEX-טבלאות";

        /// <summary>The program's own layer name: "ELVABEX-" and the name, with the characters
        /// AutoCAD refuses (and control characters) turned into '-'.</summary>
        public static string LayerName(string name)
        {
            var sb = new StringBuilder("ELVABEX-");
            foreach (var c in (name ?? "").Trim()) sb.Append(Sheet.Illegal.IndexOf(c) >= 0 || c < 32 ? '-' : c);
            return sb.ToString();
        }

        /// <summary>The labels of a layer go on a layer of their own beside it.</summary>
        public static string LabelLayer(string layer) => layer + " - תוויות";

        /// <summary>At most 255 characters: the longest name or XRECORD text AutoCAD keeps.</summary>
        public static string Cut255(string s) => s == null || s.Length <= 255 ? s : s.Substring(0, 255);

        /// <summary>Plain text as MText contents: backslashes and braces escaped, line breaks as \P.</summary>
        public static string MTextEscape(string text) =>
            (text ?? "").Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}")
                .Replace("\r\n", "\\P").Replace("\n", "\\P").Replace("\r", "\\P");

        /// <summary>AutoCAD draws a text's characters in the order they are stored, so Hebrew is
        /// drawn from the server's visual-order (*_acad) strings rather than the logical ones.</summary>
        public static bool UseLogical() => false;

        /// <summary>The text to draw: the visual-order one where the server sent it, else the logical.</summary>
        public static string DrawnText(string logical, string acad) => UseLogical() || acad == null ? logical : acad;

        /// <summary>"#RRGGBB" as three bytes; null for anything else.</summary>
        public static byte[] Rgb(string hex)
        {
            var h = (hex ?? "").Trim().TrimStart('#');
            if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return null;
            return new[] { (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        /// <summary>The AutoCAD Color Index palette, 1 to 255 (index 0 unused). 1–9 are the named
        /// colours; 10–249 are 24 hues, 15° apart from red, each in five shades (255, 204, 153,
        /// 127, 76) of a full and a half-white colour; 250–255 are greys.</summary>
        static readonly byte[][] Aci = BuildAci();

        static byte[][] BuildAci()
        {
            var t = new byte[256][];
            t[0] = new byte[] { 0, 0, 0 };
            int[][] named =
            {
                new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 },
                new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 },
                new[] { 192, 192, 192 },
            };
            for (int i = 0; i < named.Length; i++) t[i + 1] = named[i].Select(x => (byte)x).ToArray();
            double[] shade = { 255, 204, 153, 127, 76 };
            for (int hue = 0; hue < 24; hue++)
            {
                var full = Hue(hue * 15.0);
                for (int k = 0; k < 10; k++)
                {
                    var v = shade[k / 2];
                    t[10 + hue * 10 + k] = full.Select(c => (byte)Math.Floor(v * (k % 2 == 0 ? c : 0.5 + c / 2))).ToArray();
                }
            }
            int[] grey = { 51, 80, 105, 130, 190, 255 };
            for (int i = 0; i < grey.Length; i++) t[250 + i] = new[] { (byte)grey[i], (byte)grey[i], (byte)grey[i] };
            return t;
        }

        /// <summary>The fully saturated colour of a hue, each channel 0..1.</summary>
        static double[] Hue(double degrees)
        {
            double f(double n)
            {
                var k = (n + degrees / 60) % 6;
                return 1 - Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1));
            }
            return new[] { f(5), f(3), f(1) };
        }

        /// <summary>The ACI colour nearest to the RGB colour. 7 stands for white and black both,
        /// as AutoCAD shows it against the background.</summary>
        public static short NearestAci(byte r, byte g, byte b)
        {
            short best = 7;
            double bestD = double.MaxValue;
            for (short i = 1; i <= 255; i++)
            {
                var c = Aci[i];
                double d = Sq(r - c[0]) + Sq(g - c[1]) + Sq(b - c[2]);
                if (i == 7) d = Math.Min(d, Sq(r) + Sq(g) + Sq(b));
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        static double Sq(double x) => x * x;

        /// <summary>The line weights AutoCAD offers, in hundredths of a millimetre.</summary>
        static readonly int[] Weights = { 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 };

        /// <summary>The LineWeight value nearest to the width in millimetres; -3 (the default)
        /// for no width.</summary>
        public static int Lineweight(double mm)
        {
            if (!(mm > 0)) return -3;
            var want = mm * 100;
            return Weights.OrderBy(w => Math.Abs(w - want)).First();
        }

        /// <summary>The alpha of a transparency percentage: 0% is 255 (opaque); AutoCAD goes up to 90%.</summary>
        public static byte Alpha(int percent) =>
            (byte)Math.Round(255 * (100 - Math.Max(0, Math.Min(90, percent))) / 100.0);

        /// <summary>The radius a point's glyph is drawn at: half the text height, or, without one,
        /// a five-hundredth of the plan's larger side.</summary>
        public static double PointSize(double textHeight, double[] bbox)
        {
            if (textHeight > 0) return textHeight / 2;
            if (bbox != null && bbox.Length == 4)
            {
                var side = Math.Max(bbox[2] - bbox[0], bbox[3] - bbox[1]);
                if (side > 0) return side / 500;
            }
            return 0.5;
        }
    }
}
