/*
 * Writes features as an ESRI shapefile set in the Israeli TM grid and reads its counts back. Write
 * keeps only features with enough points, then builds the main file and its index in memory behind
 * headers with zero length and bounds. It appends one record per feature while growing a shared
 * Box, and Patch then fills in the real file length and extent. Dbf builds the attribute table
 * from each feature's Props, naming columns through FieldNames. The .prj and .cpg are plain text.
 * Count reopens the written files to check shape, row and type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Elvabex.Core
{
    public static class Shp
    {
        // Israeli TM (EPSG:2039), written out as the .prj.
        public const string ItmWkt = "PROJCS[\"Israel 1993 / Israeli TM Grid\",GEOGCS[\"Israel 1993\",DATUM[\"Israel_1993\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[-24.0024,-17.1032,-17.8444,-0.33077,-1.85269,1.66969,5.4248]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",31.73439361111111],PARAMETER[\"central_meridian\",35.20451694444445],PARAMETER[\"scale_factor\",1.0000067],PARAMETER[\"false_easting\",219529.584],PARAMETER[\"false_northing\",626907.39],UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"2039\"]]";

        /// <summary>Replaces characters a file name can't hold, whitespace and
        /// control characters with underscores, and keeps the name short.</summary>
        public static string SafeFile(string n)
        {
            // Example: " a  b/c " is trimmed to "a  b/c", becomes "a__b_c", and collapses to
            // "a_b_c". Underscores already in the name also collapse, and a name left empty
            // becomes "layer".
            var sb = new StringBuilder();
            var bad = "<>:\"/\\|?*";
            var raw = (n ?? "").Trim();
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                sb.Append(bad.IndexOf(c) >= 0 || char.IsWhiteSpace(c) || c < 32 ? '_' : c);
            }
            string s = sb.ToString();
            while (s.Contains("__")) s = s.Replace("__", "_");
            s = s.Trim('_');
            if (s.Length == 0) return "layer";
            return s.Length > 60 ? s.Substring(0, 60) : s;
        }

        // Shoelace, half the result: positive if counter-clockwise in a
        // right-handed frame.
        static double Signed(List<double[]> r)
        {
            double a = 0;
            // j trails i and starts at the last point, so the closing edge is included. Example:
            // (0,0),(1,0),(1,1),(0,1) sums to 2, giving +1, which is counter-clockwise.
            for (int i = 0, j = r.Count - 1; i < r.Count; j = i++) a += r[j][0] * r[i][1] - r[i][0] * r[j][1];
            return a / 2;
        }
        // Closes the ring, then turns outer rings clockwise and holes
        // anticlockwise, as the format requires.
        public static List<double[]> Orient(List<double[]> ring, bool outer)
        {
            var pts = ring.ToList();
            // Works on a copy of the list, so the caller's ring is not lengthened. A ring whose
            // last point differs from its first gets the first point appended, and an empty ring
            // stays empty.
            if (pts.Count > 0 && (pts[0][0] != pts[pts.Count - 1][0] || pts[0][1] != pts[pts.Count - 1][1])) pts.Add(pts[0]);
            bool ccw = Signed(pts) > 0;
            // An outer ring found counter-clockwise, or a hole found clockwise, is reversed. A
            // zero-area ring counts as clockwise, so an outer ring is left as it is and a hole is
            // reversed.
            if (ccw == outer) pts.Reverse();
            return pts;
        }

        /// <summary>Writes .shp, .shx, .dbf and .prj, plus .cpg naming the
        /// UTF-8 encoding. Returns the feature count.</summary>
        public static int Write(string folder, string name, ShpKind kind, List<ShpFeature> features)
        {
            var feats = features.Where(f => Valid(f, kind)).ToList();
            // With no valid feature nothing is written, not even the folder, and 0 is returned.
            if (feats.Count == 0) return 0;

            Directory.CreateDirectory(folder);
            var shp = new MemoryStream();
            var shx = new MemoryStream();
            var box = Box.Empty();
            // Both headers go out with zero length and zero bounds as placeholders for Patch.
            Header(shp, kind); Header(shx, kind);

            int rec = 0;
            foreach (var f in feats)
            {
                var content = new MemoryStream();
                var w = new BinaryWriter(content);
                w.Write((int)kind);
                if (kind == ShpKind.Point)
                {
                    // A point record uses only the first vertex of the first part; any other
                    // vertices are ignored.
                    double[] p = f.Parts[0][0];
                    w.Write(p[0]); w.Write(p[1]);
                    box.Grow(p);
                }
                else
                {
                    // Polygon rings are oriented per part. A polyline keeps
                    // its parts as given.
                    List<List<double[]>> parts = kind == ShpKind.Polygon
                        ? f.Parts.Select((r, i) => Orient(r, i == 0)).ToList()
                        : f.Parts;
                    var pb = Box.Empty();
                    foreach (var r in parts.SelectMany(x => x)) { pb.Grow(r); box.Grow(r); }
                    // Layout is record box, part count, total point count, the start index of each
                    // part, then all points. Example: parts of 5 and 4 points give starts 0 and 5
                    // and a total of 9.
                    w.Write(pb.X0); w.Write(pb.Y0); w.Write(pb.X1); w.Write(pb.Y1);
                    w.Write(parts.Count);
                    w.Write(parts.Sum(x => x.Count));
                    int start = 0;
                    foreach (var r in parts) { w.Write(start); start += r.Count; }
                    foreach (var r in parts.SelectMany(x => x)) { w.Write(r[0]); w.Write(r[1]); }
                }
                w.Flush();
                var body = content.ToArray();

                // The index offset is read before this record is appended, so it points at the
                // record header. Offsets and lengths are in 16-bit words and big-endian, and the
                // length excludes the 8-byte record header. Record numbers start at 1.
                BigInt(shx, (int)(shp.Length / 2));
                BigInt(shx, body.Length / 2);
                BigInt(shp, ++rec);
                BigInt(shp, body.Length / 2);
                shp.Write(body, 0, body.Length);
            }

            string baseName = Path.Combine(folder, name);
            // Both files get the same box, because the index header mirrors the main one.
            File.WriteAllBytes(baseName + ".shp", Patch(shp, box));
            File.WriteAllBytes(baseName + ".shx", Patch(shx, box));
            File.WriteAllBytes(baseName + ".dbf", Dbf(feats));
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(baseName + ".prj", ItmWkt, new UTF8Encoding(false));
            File.WriteAllText(baseName + ".cpg", "UTF-8", new UTF8Encoding(false));
            // rec ends equal to the number of valid features.
            return rec;
        }

        static bool Valid(ShpFeature f, ShpKind k)
        {
            if (f.Parts.Count == 0) return false;
            if (k == ShpKind.Point) return f.Parts[0].Count > 0;
            // Counts are taken before Orient closes a ring, so a polygon part needs at least 3
            // points and a polyline part at least 2. A point needs only a non-empty first part.
            return f.Parts.All(p => p.Count >= (k == ShpKind.Polygon ? 3 : 2));
        }

        static void BigInt(Stream s, int v)
        {
            // Most significant byte first, as the format's big-endian fields require.
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void Header(Stream s, ShpKind kind)
        {
            BigInt(s, 9994);
            // The six zeros are five unused words and the file length at byte 24. Version 1000
            // follows at 28, the shape type at 32, and eight doubles of bounds from 36, making 100
            // bytes.
            for (int i = 0; i < 6; i++) BigInt(s, 0);
            var w = new BinaryWriter(s);
            w.Write(1000);                 // little-endian from here on
            w.Write((int)kind);
            for (int i = 0; i < 8; i++) w.Write(0.0); // bounds, filled in by Patch
            w.Flush();
        }

        // File length and bounding box are only known once every record is out.
        static byte[] Patch(MemoryStream s, Box b)
        {
            var buf = s.ToArray();
            // Example: a header with no records is 100 bytes, which is written as 50 words at
            // bytes 24 to 27.
            int words = buf.Length / 2;
            buf[24] = (byte)(words >> 24); buf[25] = (byte)(words >> 16);
            buf[26] = (byte)(words >> 8); buf[27] = (byte)words;
            // A box never grown keeps X0 at MaxValue above X1 at MinValue, so its bounds are
            // written as zeros. Only X and Y are set; the Z and M bounds stay zero.
            bool open = b.X0 > b.X1;
            double[] v = { open ? 0 : b.X0, open ? 0 : b.Y0, open ? 0 : b.X1, open ? 0 : b.Y1 };
            int o = 36;
            foreach (double d in v) { Array.Copy(BitConverter.GetBytes(d), 0, buf, o, 8); o += 8; }
            return buf;
        }

        /// <summary>DBF field names: Latin, digits and underscore only, starting
        /// with a letter, no longer than ten, no duplicates.</summary>
        public static List<string> FieldNames(IEnumerable<string> keys)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var outer = new List<string>();
            int guard = 0;
            foreach (var k in keys)
            {
                var s = new string((k ?? "").ToUpperInvariant().Where(c =>
                    (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_').ToArray());
                // Keys left empty or not starting with a letter become F1, F2, and so on, with
                // guard counting only these replacements. Example: "2nd" becomes "2ND", then "F1",
                // and a key with no Latin letters or digits also gets an F name.
                if (s.Length == 0 || s[0] < 'A' || s[0] > 'Z') s = "F" + (++guard);
                if (s.Length > 10) s = s.Substring(0, 10);
                var name = s;
                // A clash keeps the first eight characters and appends a number from 2 up.
                // Example: "POPULATION_X" is cut to "POPULATION", which clashes with an earlier
                // one and becomes "POPULATI2".
                for (int n = 2; used.Contains(name); n++) name = (s.Length > 8 ? s.Substring(0, 8) : s) + n;
                used.Add(name); outer.Add(name);
            }
            return outer;
        }

        static byte[] Cut(string s, int max)
        {
            var raw = Encoding.UTF8.GetBytes(s ?? "");
            if (raw.Length <= max) return raw;
            // When the text is too long, n steps back from the byte just past the limit over
            // continuation bytes, so the cut ends before a character that would not fit. Example:
            // max 3 over "ab" plus a 2-byte letter gives 4 bytes, and raw[3] is a continuation
            // byte, so n becomes 2 and "ab" is kept.
            int n = max;
            while (n > 0 && (raw[n] & 0xC0) == 0x80) n--; // don't split a sequence
            return raw.Take(n).ToArray();
        }

        static byte[] Dbf(List<ShpFeature> feats)
        {
            var keys = new List<string>();
            foreach (var f in feats)
                foreach (var kv in f.Props)
                    if (!keys.Contains(kv.Key) && keys.Count < 40) keys.Add(kv.Key);
            if (keys.Count == 0) keys.Add("ID");

            var names = FieldNames(keys);
            // Each width is the longest UTF-8 value for that key, clamped to 1..254. A missing key
            // yields a default pair whose null Value counts as empty, and only the first pair with
            // a given key is used.
            var widths = keys.Select(k => Math.Max(1, Math.Min(254, feats.Max(f => Encoding.UTF8.GetByteCount(
                f.Props.FirstOrDefault(kv => kv.Key == k).Value ?? ""))))).ToArray();

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var now = DateTime.Now;
            w.Write((byte)3); // dBase III, no memo file
            w.Write((byte)(now.Year - 1900)); w.Write((byte)now.Month); w.Write((byte)now.Day);
            w.Write(feats.Count);
            // The header length is 32 bytes, plus 32 per field, plus the 0x0D terminator. The
            // record length is the one-byte deletion flag plus all widths.
            w.Write((short)(32 + keys.Count * 32 + 1));
            w.Write((short)(1 + widths.Sum()));
            w.Write(new byte[20]);
            for (int i = 0; i < keys.Count; i++)
            {
                var nm = new byte[11];
                Encoding.ASCII.GetBytes(names[i]).CopyTo(nm, 0);
                // Each field descriptor is an 11-byte zero-padded name, type 'C' for text, a zero
                // 4-byte address, the width, 0 decimals and 14 reserved bytes.
                w.Write(nm); w.Write((byte)'C');
                w.Write(0); w.Write((byte)widths[i]); w.Write((byte)0);
                w.Write(new byte[14]);
            }
            w.Write((byte)0x0D);

            foreach (var f in feats)
            {
                // A leading space marks the record as not deleted. Values are left-aligned and
                // padded with spaces.
                w.Write((byte)0x20);
                for (int i = 0; i < keys.Count; i++)
                {
                    var field = Enumerable.Repeat((byte)0x20, widths[i]).ToArray();
                    Cut(f.Props.FirstOrDefault(kv => kv.Key == keys[i]).Value, widths[i])
                        .CopyTo(field, 0);
                    w.Write(field);
                }
            }
            // 0x1A ends the table.
            w.Write((byte)0x1A);
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>Reads back a written layer: shapes in the index, rows in the
        /// table and the shape type in the header.</summary>
        public static (int Shapes, int Rows, int Kind) Count(string pathNoExt)
        {
            // The three files must exist, since File.ReadAllBytes and FileInfo.Length throw for a
            // missing file.
            long shx = new FileInfo(pathNoExt + ".shx").Length;
            var dbf = File.ReadAllBytes(pathNoExt + ".dbf");
            var shp = File.ReadAllBytes(pathNoExt + ".shp");
            return (/* header is fifty words, then one eight-byte index entry per shape */
                    (int)((shx - 100) / 8),
                    BitConverter.ToInt32(dbf, 4),
                    BitConverter.ToInt32(shp, 32));
        }

        /// <summary>
        /// These are the five files Write produces for one layer name.
        /// </summary>
        public static readonly string[] Extensions = { ".shp", ".shx", ".dbf", ".prj", ".cpg" };

        sealed class Box
        {
            public double X0, Y0, X1, Y1;
            /// <summary>
            /// Empty starts inverted, so the first Grow sets both corners, and Patch uses X0 &gt;
            /// X1 to detect that no point was added.
            /// </summary>
            public static Box Empty() { return new Box { X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue }; }
            public void Grow(double[] p) { X0 = Math.Min(X0, p[0]); Y0 = Math.Min(Y0, p[1]); X1 = Math.Max(X1, p[0]); Y1 = Math.Max(Y1, p[1]); }
        }
    }
}
