/*
 * Runs three separate jobs. Search sends a query through SiteData.Ask and turns the JSON reply
 * into a SearchAnswer, dropping incomplete hits and non-https links. Sheet.Plan lays out a sheet
 * in millimetres from paper, orientation and scale into a SheetPlan, whose legend slots are then
 * read through Slot and Capacity; Sheet also derives layout and legend names from layer names.
 * Shp.Write builds the .shp and .shx in memory side by side, so each index entry points at its
 * record, then patches both headers once the total length and bounds are known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace Elvabex.Core


{
    // ----- objects ------------------------------------------------------
    /// <summary>Object search. POST /api/site/data/search.</summary>
    public static class Search
    {


        /// <summary>
        /// Adds project_id only when a project id is given; the reply is handed to Parse through
        /// SiteData.Ask, and the answer and error are whatever that call returns.
        /// </summary>
        public static SearchAnswer Find(string q, string projectId, out string error)
        {
            var request = Json.Obj("q", q);
            if (!string.IsNullOrEmpty(projectId)) request["project_id"] = projectId;
            return SiteData.Ask(HttpMethod.Post, "/api/site/data/search", request, 20,
                Parse, out error, allowGuestData:true);
        }

        /// <summary>A hit's link goes into the object card and out into the browser, so only
        /// an absolute https link is kept; anything else becomes null.</summary>
        public static string? SafeUrl(string? url)
        {
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
            return u.Scheme == "https" ? u.AbsoluteUri : null;
        }

        /// <summary>
        /// Returns null when Json.Arr finds no results array, which keeps a malformed reply apart
        /// from an empty one, since an empty array gives an answer with no hits.
        /// </summary>
        public static SearchAnswer? Parse(object? value)
        {
            var hits = Json.Arr(value, "results");
            if (hits == null) return null;
            var answer = new SearchAnswer();
            foreach (var raw in hits)
            {
                var kind = Json.Str(raw, "kind");
                var id = Json.Str(raw, "id");
                var title = Json.Str(raw, "title_he");
                // A hit lacking kind, id or title_he is skipped rather than failing the whole
                // answer; the other fields fall back to an empty subtitle, a zero score or null.
                if (kind == null || id == null || title == null) continue;
                answer.Hits.Add(new SearchHit
                {
                    Kind = kind, Id = id, Title = title,
                    Subtitle = Json.Str(raw, "subtitle_he") ?? "",
                    Category = Json.Str(raw, "category"),
                    Score = Json.Num(raw, "score") ?? 0,
                    Scope = Json.Str(raw, "scope"),
                    Url = SafeUrl(Json.Str(raw, "url")),        // a description link, validated
                    Description = Json.Str(raw, "description_he")
                });
            }
            // Keeps only the string entries of the warnings array; a missing array adds nothing.
            answer.Warnings.AddRange(Json.Arr(value, "warnings")?.OfType<string>() ?? Enumerable.Empty<string>());
            return answer;
        }
    }

    // ----- sheet ----------------------------------------------------------
    /// <summary>Drawing sheet layout: paper, scale, and where frame, viewport, band, legend,
    /// stamp, north arrow and scale bar sit, in sheet mm.</summary>
    public sealed class SheetPlan
    {
        public string Paper;
        public bool Landscape;
        public int Scale;
        /// <summary>Sheet mm.</summary>
        public double W, H;
        /// <summary>
        /// Rectangles are {x0, y0, x1, y1} in sheet mm with y rising from the bottom edge; the band
        /// and legend lie along the bottom and the viewport sits above them.
        /// </summary>
        public double[] Frame, Viewport,
                       Band, Legend;
        /// <summary>Model metres covered by the viewport.</summary>
        public double ModelW, ModelH;
        /// <summary>
        /// Points {x, y} in sheet mm; StampAt's x lies 2 mm inside the frame's right edge, and the
        /// north arrow and bar sit further left.
        /// </summary>
        public double[] StampAt, NorthAt, BarAt;
        /// <summary>
        /// BarMetres is the bar's length on the ground and BarMm the same length on paper at the
        /// sheet's scale.
        /// </summary>
        public double BarMetres, BarMm;
        /// <summary>
        /// LegendCols may be 0 when the band leaves no room; LegendRows is at least 1, so the
        /// division and modulo in Slot never hit zero.
        /// </summary>
        public int LegendCols, LegendRows;

        /// <summary>Position of legend slot i: columns run right to left from the legend's right
        /// edge, rows run down from below the title.</summary>
        public double[] Slot(int i) => new[]
        {
            Legend[2] - (i / LegendRows) * Sheet.LegendColW,
            Legend[3] - Sheet.LegendTitleH - (i % LegendRows) * Sheet.LegendRowH
        };

        /// <summary>
        /// Slot fills a column top to bottom before moving left: with 4 rows, slot 5 is column 1,
        /// row 1, at x = Legend[2] - 46 and y = Legend[3] - 11.5. A slot at or past Capacity falls
        /// left of the legend's left edge.
        /// </summary>
        public int Capacity => LegendCols * LegendRows;
    }


    /// <summary>Sheet geometry, layout names and legend layers.</summary>
    public static class Sheet
    {
        /// <summary>
        /// Margin plus BandH is 46 mm, the height at which Plan puts the band's top and the
        /// viewport's bottom.
        /// </summary>
        public const double Margin = 10.0, BandH = 36, Gap = 4;
        public const double LegendColW = 46, LegendRowH = 5.5, LegendTitleH = 6;
        public static readonly string[] Papers = { "A4", "A3", "A2", "A1", "A0" };
        /// <summary>
        /// Widths Plan reserves for the stamp and north arrow; each also gets 4 mm of spacing.
        /// </summary>
        const double StampW = 70, NorthW = 14;

        /// <summary>Paper in mm, short side first.</summary>
        public static double[] PaperMm(string paper) => paper switch
        {
            "A4" => new[] { 210.0, 297 },
            "A3" => new[] { 297.0, 420 },
            "A2" => new[] { 420.0, 594 },
            "A1" => new[] { 594.0, 841 },
            "A0" => new[] { 841.0, 1189 },
            _ => throw new ArgumentException("paper " + paper)
        };

        /// <summary>Plot media name of the paper, long side by short side.</summary>
        public static string MediaName(string paper)
        {
            // An unknown paper throws from PaperMm. For A3 the name is
            // ISO_full_bleed_A3_(420.00_x_297.00_MM); the invariant culture keeps the decimal
            // point a dot whatever the machine's locale.
            var mm = PaperMm(paper);
            return "ISO_full_bleed_" + paper + "_("
                + mm[1].ToString("0.00", CultureInfo.InvariantCulture) + "_x_"
                + mm[0].ToString("0.00", CultureInfo.InvariantCulture) + "_MM)";
        }

        /// <summary>Geometry of the sheet. Stamp, north arrow and scale bar are laid right to
        /// left along the bottom band; the legend takes what is left of the band.</summary>
        public static SheetPlan Plan(string paper, bool landscape, int scale)
        {
            // Refused first because BarMm divides by the scale.
            if (scale <= 0) throw new ArgumentException("scale");
            var mm = PaperMm(paper);
            // Landscape puts the long side across, so A3 landscape gives w = 420 and h = 297.
            var w = landscape ? mm[1] : mm[0];
            var h = landscape ? mm[0] : mm[1];
            var p = new SheetPlan { Paper = paper, Landscape = landscape, Scale = scale, W = w, H = h };
            p.Frame = new[] { Margin, Margin, w - Margin, h - Margin };
            p.Band = new[] { Margin, Margin, w - Margin, LegendColW };
            p.Viewport = new[] { Margin, LegendColW, w - Margin, h - Margin };
            // Sheet mm times scale gives model mm, and dividing by 1000 gives metres: A3 landscape
            // at 1:1000 has a 400 by 241 mm viewport covering 400 by 241 m.
            p.ModelW = (p.Viewport[2] - p.Viewport[0]) * scale / 1000.0;
            p.ModelH = (p.Viewport[3] - p.Viewport[1]) * scale / 1000.0;

            // r is a cursor moving left from 2 mm inside the frame's right edge, and each element
            // takes its width plus spacing from it. For A3 landscape r starts at 408, drops to 334
            // after the stamp, the arrow goes at x = 327, and r is 316 before the bar.
            var r = p.Frame[2] - 2.0;
            p.StampAt = new[] { r, 13.0 };
            r -= StampW + 4;
            p.NorthAt = new[] { r - NorthW / 2, 24.0 };
            r -= NorthW + 4;
            // The bar's ground length comes from Elements.ScaleBarMetres for this scale and 40;
            // BarMm converts it back to paper, so a 50 m bar at 1:1000 would be 50 mm long.
            p.BarMetres = Elements.ScaleBarMetres(scale, 40);
            p.BarMm = p.BarMetres * 1000 / scale;
            // The bar's x is its left end, so the bar ends at the cursor; a further 8 mm gap is
            // taken before the legend.
            p.BarAt = new[] { r - p.BarMm, 22.0 };
            r -= p.BarMm + Gap * 2;

            // The legend takes what is left of the band, 2 mm inside the margin and the band top,
            // so y runs from 12 to 44 mm on every paper.
            p.Legend = new[] { Margin + 2, Margin + 2, r, Margin + BandH - 2 };
            // Counts whole columns only: a remainder narrower than 46 mm stays unused, and a
            // negative width gives 0 columns.
            p.LegendCols = Math.Max(0, (int)Math.Floor((p.Legend[2] - p.Legend[0]) / LegendColW));
            // (44 - 12 - 6) / 5.5 = 4.7, so every sheet gets 4 rows.
            p.LegendRows = Math.Max(1, (int)Math.Floor((p.Legend[3] - p.Legend[1] - LegendTitleH) / LegendRowH));
            return p;
        }

        // ----- titles --------------------------------------------------------
        /// <summary>Characters a layout name cannot hold; each becomes '-'. The name is cut
        /// to 200 characters.</summary>
        internal const string Illegal = "<>/\\\":;?*|,=`";

        /// <summary>
        /// The prefix counts toward the 200-character cut, and a blank or null title is replaced by
        /// a fixed Hebrew word. Control characters below 32 become '-' as well, so "a/b" gives
        /// ELVABEX-a-b.
        /// </summary>
        public static string LayoutName(string title)
        {
            var sb = new StringBuilder("ELVABEX-");
            var t = (title ?? "").Trim();
            if (t.Length == 0) t = "סצנה";
            foreach (var c in t) sb.Append(Illegal.IndexOf(c) >= 0 || c < 32 ? '-' : c);
            var s = sb.ToString();
            return s.Length > 200 ? s.Substring(0, 200) : s;
        }

        /// <summary>Layers that get a legend entry: the program's own layers, without label and
        /// fill layers, the attribution and tables layers, and the sheet layer.</summary>
        public static List<string> LegendLayers(IEnumerable<string> layers) =>
            layers.Where(l => l.StartsWith("ELVABEX-", StringComparison.Ordinal)
                && !l.EndsWith(" - תוויות") && !l.EndsWith(" - מילוי")
                && l != AcadNames.AttributionLayer && l != AcadNames.TablesLayer
                && l != SheetLayer).Distinct().ToList();

        /// <summary>The legend's rows: each legend layer's name as the legend shows it (Key) and the layer (Value).</summary>
        public static List<KeyValuePair<string, string>> LegendRows(IEnumerable<string> layers) =>
            LegendLayers(layers).Select(l => new KeyValuePair<string, string>(LegendName(l), l)).ToList();

        /// <summary>
        /// Carries the same prefix as the program's own layers, which is why LegendLayers has to
        /// exclude it by name.
        /// </summary>
        public static string SheetLayer => "ELVABEX-גיליון";

        /// <summary>
        /// Strips the prefix for display, so ELVABEX-roads becomes roads; a name without the
        /// prefix comes back unchanged.
        /// </summary>
        public static string LegendName(string layer) =>
            layer.StartsWith("ELVABEX-", StringComparison.Ordinal)
                ? layer.Substring("ELVABEX-".Length) : layer;
    }



    // ----- shp ------------------------------------------------------------
    public sealed class ShpFeature
    {
        /// <summary>
        /// Each inner list is a ring or path of {x, y} points. A point shape writes only the first
        /// point of the first part, and a polygon takes its first part as the outer ring and the
        /// rest as holes.
        /// </summary>
        public List<List<double[]>> Parts = new List<List<double[]>>();
        /// <summary>
        /// Dbf uses the first value of each key, so later values of a repeated key are ignored;
        /// keys become columns in first-seen order across features.
        /// </summary>
        public List<KeyValuePair<string, string>> Props = new List<KeyValuePair<string, string>>();
    }

    /// <summary>Writes a layer as a shapefile set: .shp, .shx, .dbf, .prj in the Israeli TM
    /// Grid and a .cpg that marks the attributes as UTF-8.</summary>
    public static class Shp
    {
        /// <summary>
        /// Written unchanged as the .prj file.
        /// </summary>
        public const string ItmWkt = "PROJCS[\"Israel 1993 / Israeli TM Grid\",GEOGCS[\"Israel 1993\",DATUM[\"Israel_1993\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[-24.0024,-17.1032,-17.8444,-0.33077,-1.85269,1.66969,5.4248]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",31.73439361111111],PARAMETER[\"central_meridian\",35.20451694444445],PARAMETER[\"scale_factor\",1.0000067],PARAMETER[\"false_easting\",219529.584],PARAMETER[\"false_northing\",626907.39],UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"2039\"]]";

        public static readonly string[] Extensions = { ".shp", ".shx", ".dbf", ".prj", ".cpg" };

        /// <summary>A file name from a layer name: no path characters or blanks, at most 60
        /// characters, "layer" when nothing is left.</summary>
        public static string SafeFile(string n)
        {
            var sb = new StringBuilder();
            foreach (var c in (n ?? "").Trim())
                sb.Append("<>:\"/\\|?*".IndexOf(c) >= 0 || char.IsWhiteSpace(c) || c < 32 ? '_' : c);
            var s = sb.ToString();
            while (s.Contains("__")) s = s.Replace("__", "_");
            s = s.Trim('_');
            if (s.Length == 0) return "layer";
            // The 60-character cut comes last, so a cut name may end with an underscore.
            return s.Length > 60 ? s.Substring(0, 60) : s;
        }

        /// <summary>
        /// Shoelace area of the ring, positive when the points run counter-clockwise with y up. The
        /// square (0,0),(1,0),(1,1),(0,1) gives +1; a repeated closing point adds a zero term, so
        /// closing a ring leaves the area unchanged.
        /// </summary>
        static double Signed(List<double[]> r)
        {
            double a = 0;
            for (int i = 0, j = r.Count - 1; i < r.Count; j = i++)
                a += r[j][0] * r[i][1] - r[i][0] * r[j][1];
            return a / 2;
        }

        /// <summary>Closes the ring and turns it the way the format wants: outer rings
        /// clockwise, holes counter-clockwise.</summary>
        public static List<double[]> Orient(List<double[]> ring, bool outer)
        {
            // Works on a copy, so the caller's ring is left as it was; a ring whose last point
            // differs from its first gets the first point appended.
            var r = ring.ToList();
            if (r.Count > 0 && (r[0][0] != r[r.Count - 1][0] || r[0][1] != r[r.Count - 1][1]))
                r.Add(r[0]);
            // Reverses an outer ring that runs counter-clockwise and a hole that runs clockwise; a
            // hole of zero area is reversed too, since its sign is not positive.
            if (Signed(r) > 0 == outer) r.Reverse();
            return r;
        }

        /// <summary>Writes the features that have enough points; returns how many were written.
        /// Nothing is written when none qualify.</summary>
        public static int Write(string folder, string name, ShpKind kind, List<ShpFeature> features)
        {
            var valid = features.Where(f => Valid(f, kind)).ToList();
            if (valid.Count == 0) return 0;
            Directory.CreateDirectory(folder);
            // Both files are built in memory because their headers need the total length and the
            // overall bounds, which are known only after the last record.
            var shp = new MemoryStream();
            var shx = new MemoryStream();
            var all = Box.Empty();
            Header(shp, kind);
            Header(shx, kind);
            var n = 0;
            foreach (var f in valid)
            {
                var rec = new MemoryStream();
                var w = new BinaryWriter(rec);
                w.Write((int)kind);
                if (kind == ShpKind.Point)
                {
                    // Only the first point is stored, so a point record's content is 4 + 16 = 20
                    // bytes.
                    var p = f.Parts[0][0];
                    w.Write(p[0]);
                    w.Write(p[1]);
                    all.Grow(p);
                }
                else
                {
                    // Rings are closed and re-oriented here, so the point counts and part starts
                    // below include any appended closing point.
                    var parts = kind == ShpKind.Polygon
                        ? f.Parts.Select((r, i) => Orient(r, i == 0)).ToList()
                        : f.Parts;
                    var box = Box.Empty();
                    foreach (var p in parts.SelectMany(x => x))
                    {
                        box.Grow(p);
                        all.Grow(p);
                    }
                    // Per-record bounds come first, then part and point counts, part start indices
                    // and the points, all little-endian.
                    w.Write(box.X0);
                    w.Write(box.Y0);
                    w.Write(box.X1);
                    w.Write(box.Y1);
                    w.Write(parts.Count);
                    w.Write(parts.Sum(x => x.Count));
                    // Starts are indices into the flattened points: parts of 4 and 5 points give
                    // starts 0 and 4.
                    var start = 0;
                    foreach (var part in parts)
                    {
                        w.Write(start);
                        start += part.Count;
                    }
                    foreach (var p in parts.SelectMany(x => x))
                    {
                        w.Write(p[0]);
                        w.Write(p[1]);
                    }
                }
                // Flush pushes the writer's bytes into rec before ToArray reads them.
                w.Flush();
                var bytes = rec.ToArray();
                // The index entry is written before the record is appended, so shp.Length / 2 is
                // the record's offset in 16-bit words: the first record sits at byte 100, offset
                // 50. Lengths count content only, so a point record's is 10.
                BigInt(shx, (int)(shp.Length / 2));
                BigInt(shx, bytes.Length / 2);
                // Record numbers start at 1, and n ends as the count returned.
                BigInt(shp, ++n);
                BigInt(shp, bytes.Length / 2);
                shp.Write(bytes, 0, bytes.Length);
            }
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path + ".shp", Patch(shp, all));
            File.WriteAllBytes(path + ".shx", Patch(shx, all));
            File.WriteAllBytes(path + ".dbf", Dbf(valid));
            // UTF8Encoding(false) writes no byte order mark, so the files hold just the text.
            File.WriteAllText(path + ".prj", ItmWkt, new UTF8Encoding(false));
            File.WriteAllText(path + ".cpg", "UTF-8", new UTF8Encoding(false));
            return n;
        }

        static bool Valid(ShpFeature f, ShpKind k)
        {
            if (f.Parts.Count == 0) return false;
            if (k == ShpKind.Point) return f.Parts[0].Count > 0;
            return f.Parts.All(p => p.Count >= (k == ShpKind.Polygon ? 3 : 2));
        }

        /// <summary>
        /// Big-endian, as the format needs for the file code, the file length and the record
        /// headers; BinaryWriter writes little-endian.
        /// </summary>
        static void BigInt(Stream s, int v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        /// <summary>The 100-byte file header; length and bounds are filled in by Patch.</summary>
        static void Header(Stream s, ShpKind kind)
        {
            // File code, five unused integers and a zero placeholder for the file length at bytes
            // 24 to 27, all big-endian.
            BigInt(s, 9994);
            for (var i = 0; i < 6; i++) BigInt(s, 0);
            var w = new BinaryWriter(s);
            // Version and shape type are little-endian, then eight zero doubles for the x, y, z
            // and m ranges end the header at byte 100.
            w.Write(1000);
            w.Write((int)kind);
            for (var i = 0; i < 8; i++) w.Write(0.0);
            w.Flush();
        }

        static byte[] Patch(MemoryStream s, Box b)
        {
            var bytes = s.ToArray();
            var words = bytes.Length / 2;
            // File length in 16-bit words over the whole file, header included, big-endian at
            // bytes 24 to 27.
            bytes[24] = (byte)(words >> 24);
            bytes[25] = (byte)(words >> 16);
            bytes[26] = (byte)(words >> 8);
            bytes[27] = (byte)words;
            // A box that never grew still has X0 above X1, and its bounds are written as zeros
            // instead of the extreme starting values.
            var empty = b.X0 > b.X1;
            // Bounds go at bytes 36 to 67 as xmin, ymin, xmax, ymax, in BitConverter's byte order,
            // which is little-endian on x86 and x64.
            var at = 36;
            foreach (var v in new[] { empty ? 0 : b.X0, empty ? 0 : b.Y0, empty ? 0 : b.X1, empty ? 0 : b.Y1 })
            {
                Array.Copy(BitConverter.GetBytes(v), 0, bytes, at, 8);
                at += 8;
            }
            return bytes;
        }

        /// <summary>DBF field names for the keys: upper-case letters, digits and '_', starting
        /// with a letter, at most 10 characters and unique regardless of case.</summary>
        public static List<string> FieldNames(IEnumerable<string> keys)
        {
            // Results stay in the same order as the keys, so names[i] labels keys[i].
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            var unnamed = 0;
            foreach (var key in keys)
            {
                // After upper-casing only ASCII letters, digits and '_' remain; a result that is
                // empty or does not start with a letter becomes F1, F2 and so on, in order.
                var f = new string((key ?? "").ToUpperInvariant()
                    .Where(c => c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_').ToArray());
                if (f.Length == 0 || f[0] < 'A' || f[0] > 'Z') f = "F" + (++unnamed);
                if (f.Length > 10) f = f.Substring(0, 10);
                var name = f;
                // Cutting to 8 leaves room for the counter: keys name and Name give NAME then
                // NAME2, and a second VERY_LONG_ becomes VERY_LON2.
                for (var i = 2; taken.Contains(name); i++)
                    name = (f.Length > 8 ? f.Substring(0, 8) : f) + i;
                taken.Add(name);
                names.Add(name);
            }
            return names;
        }

        /// <summary>UTF-8 bytes of the text, cut to max bytes without splitting a character.</summary>
        static byte[] Cut(string s, int max)
        {
            var bytes = Encoding.UTF8.GetBytes(s ?? "");
            if (bytes.Length <= max) return bytes;
            var end = max;
            while (end > 0 && (bytes[end] & 0xC0) == 0x80) end--;
            return bytes.Take(end).ToArray();
        }

        /// <summary>The attribute table: up to 40 text fields, each as wide as its longest value.</summary>
        static byte[] Dbf(List<ShpFeature> feats)
        {
            var keys = new List<string>();
            foreach (var f in feats)
                foreach (var kv in f.Props)
                    if (!keys.Contains(kv.Key) && keys.Count < 40) keys.Add(kv.Key);
            // With no attributes at all, a single ID column keeps the table well formed; its cells
            // stay blank and its width is 1.
            if (keys.Count == 0) keys.Add("ID");
            var names = FieldNames(keys);
            // Width is the longest value in UTF-8 bytes, clamped to 1..254 because the field
            // length is one byte; a feature lacking the key counts as empty.
            var widths = keys.Select(k => Math.Max(1, Math.Min(254,
                feats.Max(f => Encoding.UTF8.GetByteCount(f.Props.FirstOrDefault(kv => kv.Key == k).Value ?? ""))))).ToArray();

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The last-update date is stored as years since 1900, month and day, from local time.
            var now = DateTime.Now;
            w.Write((byte)3);
            w.Write((byte)(now.Year - 1900));
            w.Write((byte)now.Month);
            w.Write((byte)now.Day);
            w.Write(feats.Count);
            // Header length is 32 plus 32 per field plus the 0x0D terminator, so three fields give
            // 129; record length adds the one-byte deletion flag to the widths.
            w.Write((short)(32 + keys.Count * 32 + 1));
            w.Write((short)(1 + widths.Sum()));
            w.Write(new byte[20]);
            for (var i = 0; i < keys.Count; i++)
            {
                // Each descriptor is 32 bytes: an 11-byte zero-padded name, type C, a zero 4-byte
                // address, the width, zero decimals and 14 reserved bytes.
                var field = new byte[11];
                Encoding.ASCII.GetBytes(names[i]).CopyTo(field, 0);
                w.Write(field);
                w.Write((byte)'C');
                w.Write(0);
                w.Write((byte)widths[i]);
                w.Write((byte)0);
                w.Write(new byte[14]);
            }
            w.Write((byte)0x0D);
            foreach (var f in feats)
            {
                w.Write((byte)' ');
                for (var i = 0; i < keys.Count; i++)
                {
                    // Cells are space-padded to the column width, a longer value is cut on a
                    // character boundary, and a missing key gives a blank cell.
                    var cell = Enumerable.Repeat((byte)' ', widths[i]).ToArray();
                    Cut(f.Props.FirstOrDefault(kv => kv.Key == keys[i]).Value, widths[i]).CopyTo(cell, 0);
                    w.Write(cell);
                }
            }
            w.Write((byte)0x1A);
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>Records in the index, rows in the table and the shape type of a written set.</summary>
        public static (int, int, int) Count(string pathNoExt)
        {
            // Index entries are 8 bytes each after the 100-byte header; the row count is the
            // little-endian integer at byte 4 of the .dbf, and the shape type sits at byte 32 of
            // the .shp.
            var shxLength = new FileInfo(pathNoExt + ".shx").Length;
            var dbf = File.ReadAllBytes(pathNoExt + ".dbf");
            var shp = File.ReadAllBytes(pathNoExt + ".shp");
            return ((int)((shxLength - 100) / 8), BitConverter.ToInt32(dbf, 4), BitConverter.ToInt32(shp, 32));
        }

        sealed class Box
        {
            public double X0, Y0, X1, Y1;

            /// <summary>
            /// Starts inverted, so the first Grow sets all four edges to that point.
            /// </summary>
            public static Box Empty() => new Box
            {
                X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue
            };

            public void Grow(double[] p)
            {
                X0 = Math.Min(X0, p[0]);
                Y0 = Math.Min(Y0, p[1]);
                X1 = Math.Max(X1, p[0]);
                Y1 = Math.Max(Y1, p[1]);
            }
        }
    }
}
