using System;
using System.Collections.Generic;
using System.Linq;
using Elvabex.Core;

namespace Elvabex.Core
{
    // One row of the legend: a sub-layer that actually carried something on the drawing. Fill is
    // a filled area and outline an area drawn by its edge only; a point carries its glyph,
    // a line none.
    public sealed class LegendRow
    {
        public string Layer;
        public string Name;
        public string Kind;
        public string Glyph;
        public string Source;
    }

    // One piece of the laid-out block, in drawing units with +y up and the insertion point at
    // the top right corner of the frame.
    public sealed class LegendItem
    {
        public string Kind; // frame, rect, text, fill, line, point
        public string Layer;
        public string Text;
        public string Glyph;
        public double[] Box; // frame and rect: x1,y1,x2,y2; line: start and end
        public double[] At;  // text and point: position; text also hangs from its right edge
        public double H;     // height of a text item or of a point's glyph
    }

    public sealed class LegendLayout
    {
        public List<LegendItem> Items = new List<LegendItem>();
        public double Width;
        public double Height;
    }

    // The legend: the rows the plan lit, a frame, and the source line, laid out for one
    // named block.
    public static class ImportLegend
    {
        public const string Block = "ELVABEX-מקרא";
        public const string Key = "LEGEND";
        public const string Title = "מקרא";
        public const string Hatzav = "חצב — משרד התחבורה";

        public static string Layer { get { return Block; } }
        public const double MinLwMm = 0.25;

        // A layer's line weight as drawn: no weight stays none, any other is at least MinLwMm.
        public static double VisibleLw(double mm)
        {
            return mm <= 0 ? 0 : Math.Max(MinLwMm, mm);
        }

        // First occurrence of every layer the answer's features sit on, in the order the
        // answer lays them out. Empty layers are not rows. Each row carries its source, named
        // from the catalogue category the layer is filed under.
        public static List<LegendRow> Rows(Answer a, Catalog cat, string palette)
        {
            var rows = new List<LegendRow>();
            foreach (var al in a.Layers)
            {
                if (al.Features.Count == 0) continue;
                var sub = cat.Layer(al.Id);
                if (sub == null) continue;
                if (rows.Any(r => r.Layer == AcadNames.LayerName(sub.Name))) continue;
                var st = sub.For(palette);
                string category = cat.Sources.FirstOrDefault(s => s.Layers.Contains(sub))?.Id;
                rows.Add(new LegendRow
                {
                    Layer = AcadNames.LayerName(sub.Name),
                    Name = sub.Name,
                    Kind = sub.Geom == "point" ? "point"
                        : sub.Geom == "line" ? "line"
                        : st.Fill != null ? "fill" : "outline",
                    Glyph = sub.Geom == "point" ? st.Glyph : null,
                    Source = SourceOf(sub, category, a),
                });
            }
            return rows;
        }

        // Who this layer's features are owed to. A GovMap layer in the traffic category, or
        // one named after Hatzav, is Hatzav's; the others are GovMap's.
        public static string SourceOf(SubLayer l, string category, Answer a)
        {
            string id = l.Id ?? "";
            if (id.StartsWith("gm_", StringComparison.Ordinal))
            {
                return category == "תחבורה" || (l.Name ?? "").Contains("חצב")
                    ? Hatzav : "GovMap";
            }
            if (id == "gush" || id == "parcels") return "המרכז למיפוי ישראל";
            if (id.StartsWith("plan_", StringComparison.Ordinal)) return "מינהל התכנון, Xplan";
            if (id == "buildings" || id.StartsWith("road_", StringComparison.Ordinal)) return "OpenStreetMap";
            if (id == "contours" || id == "contours_index")
            {
                // The answer's attribution says whether the contours came through GovMap;
                // otherwise they are the global elevation model's.
                return a != null && a.Attribution.Any(s => s.Contains("גובמאפ"))
                    ? "גובמאפ / המרכז למיפוי ישראל" : "Copernicus GLO-30";
            }
            return l.Origin == "osm" ? "OpenStreetMap" : "SITE — מאגרי מידע פתוחים";
        }

        // A refresh replaces every row of a layer this pass rebuilt, keeps the rest where they
        // were, and appends layers that were not there before.
        public static List<LegendRow> Merge(IEnumerable<LegendRow> old, IEnumerable<LegendRow> add)
        {
            var rows = (old ?? Enumerable.Empty<LegendRow>()).Where(r => r != null).ToList();
            foreach (var r in add)
            {
                int i = rows.FindIndex(x => x.Layer == r.Layer);
                if (i >= 0) rows[i] = r; else rows.Add(r);
            }
            return rows;
        }

        public static string Encode(LegendRow r)
        {
            return string.Join("\t", r.Layer, r.Name, r.Kind, r.Glyph ?? "", r.Source ?? "");
        }

        public static LegendRow Decode(string s)
        {
            var p = (s ?? "").Split('\t');
            if (p.Length < 5 || p[0].Length == 0) return null;
            return new LegendRow
            {
                Layer = p[0], Name = p[1], Kind = p[2],
                Glyph = p[3].Length == 0 ? null : p[3],
                Source = p[4].Length == 0 ? null : p[4],
            };
        }

        // The sources, once, in first-row order. A row that never learned its source names
        // nothing there, and when no row knows its own there is no line at all.
        public static string SourceLine(IEnumerable<LegendRow> rows)
        {
            var sources = rows.Select(r => r.Source).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            return sources.Count == 0 ? null : "מקור: " + string.Join(" · ", sources);
        }

        // An estimate of a text's width: each character at 0.7 times its height.
        private static double W(string s, double h)
        {
            return (s ?? "").Length * 0.7 * h;
        }

        // The legend in the block's own units: the title at the top, then the rows with the
        // swatch at the right margin and the name to its left, then the source line, and the
        // frame around all of it. The width is an estimate from W.
        public static LegendLayout Lay(IList<LegendRow> rows, double h)
        {
            double m = h, swatch = 1.2 * h, gap = 0.8 * h, rowPitch = 1.9 * h, title = 1.3 * h;
            double sx = 3 * h, pd = 0.7 * h;
            string srcLine = SourceLine(rows);

            double cap = 2 * m + Math.Max(W(Title, title),
                Math.Max(sx + gap + (rows.Count == 0 ? 0 : rows.Max(r => W(r.Name, h))),
                         W(srcLine, pd)));
            var lay = new LegendLayout { Width = cap };
            lay.Items.Add(new LegendItem { Kind = "text", Text = Title, At = new[] { -m, -m - title / 2 }, H = title });

            double base1 = -m - title - 0.8 * h;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                double y = base1 - rowPitch * (i + 0.5);
                double[] box = { -m - sx, y - swatch / 2, -m, y + swatch / 2 };
                switch (r.Kind)
                {
                    case "fill":
                        // A filled swatch also gets its outline.
                        lay.Items.Add(new LegendItem { Kind = "fill", Layer = r.Layer, Box = box });
                        lay.Items.Add(new LegendItem { Kind = "rect", Layer = r.Layer, Box = box });
                        break;
                    case "outline":
                        lay.Items.Add(new LegendItem { Kind = "rect", Layer = r.Layer, Box = box });
                        break;
                    case "point":
                        lay.Items.Add(new LegendItem
                        {
                            Kind = "point", Layer = r.Layer, Glyph = r.Glyph,
                            At = new[] { -m - sx / 2, y }, H = swatch,
                        });
                        break;
                    default:
                        lay.Items.Add(new LegendItem { Kind = "line", Layer = r.Layer, Box = new[] { -m - sx, y, -m, y } });
                        break;
                }
                lay.Items.Add(new LegendItem { Kind = "text", Text = r.Name, At = new[] { -m - sx - gap, y }, H = h });
            }

            // The source line sits under the rows, one line height down, hanging from the right
            // margin.
            double base2 = base1 - rowPitch * rows.Count;
            if (srcLine != null)
            {
                lay.Items.Add(new LegendItem { Kind = "text", Text = srcLine, At = new[] { -m, base2 - pd }, H = pd });
                base2 -= 2 * pd;
            }

            lay.Height = -(base2 - m);
            lay.Items.Insert(0, new LegendItem { Kind = "frame", Box = new[] { -cap, -lay.Height, 0d, 0d } });
            return lay;
        }
    }
}
