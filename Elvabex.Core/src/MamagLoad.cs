/*
 * Fetches a zip from a URL, flattens it (nested zips included) into one map from path to bytes,
 * and reads shapefiles into layers and georeferenced pictures into images. Each .shp finds its
 * .dbf and .cpg, and each picture its world file, by the shared path stem. What cannot be used is
 * logged and written as Hebrew notes. ToAnswer then turns the layers into an Answer and a
 * one-source Catalog, with colours handed out in turn, a bounding box and a text height. The
 * shapefile, DBF and JPEG readers work straight on byte offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace Elvabex.Core
{
    /// <summary>A plan's ממ״ג pack: downloaded as a zip, read into layers (its shapefiles) and
    /// images (pictures with a world file or GeoTIFF tags), and turned into an answer to draw.</summary>
    public static class Mamag
    {
        /// <summary>
        /// One client is shared by every load. A download slower than three minutes throws, and
        /// Load's catch turns that into an error.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };

        /// <summary>Colours the layers take in turn.</summary>
        static readonly string[] Colours = { "#E53935", "#1E88E5", "#43A047", "#FB8C00", "#8E24AA", "#00ACC1", "#6D4C41", "#C0CA33" };

        /// <summary>
        /// Compared against extensions already lower-cased.
        /// </summary>
        static readonly string[] Pictures = { ".jpg", ".jpeg", ".png", ".tif", ".tiff" };

        /// <summary>Downloads the pack and reads it; null with a Hebrew error when that fails or
        /// when nothing in it can be imported.</summary>
        public static MamagPack Load(string url, out string error)
        {
            error = null;
            byte[] zip;
            try
            {
                // The async call is waited on, so Load blocks its caller until the whole body is
                // in memory.
                using var res = Http.GetAsync(url).GetAwaiter().GetResult();
                if (!res.IsSuccessStatusCode)
                {
                    error = "לא הצלחתי להוריד את קבצי הממ״ג (HTTP " + (int)res.StatusCode + ").";
                    return null;
                }
                zip = res.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Write("mamag: " + e.Message);
                error = "לא הצלחתי להוריד את קבצי הממ״ג: " + e.Message;
                return null;
            }

            // Keys ignore case, so the stem of "plan/Roads.SHP" still finds "plan/roads.dbf" as
            // its sibling.
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // A nested zip that is not valid aborts the whole load with this error as well.
            // Exceptions of other types are not caught here.
            try { Unzip(zip, "", files); }
            catch (InvalidDataException) { error = "הקובץ שהורד אינו קובץ ZIP של ממ״ג."; return null; }

            var pack = Read(files);
            Log.Write($"mamag: {pack.Layers.Count} layers, {pack.Images.Count} images from {url}");
            if (pack.Layers.Count == 0 && pack.Images.Count == 0)
            {
                // The notes on why each file was skipped follow the main message, one per line.
                error = string.Join("\n", new[] { "בקבצי הממ״ג אין שכבות או תמונות שאפשר לייבא." }.Concat(pack.Notes));
                return null;
            }
            return pack;
        }

        /// <summary>Every file of the zip by its path; a zip inside it is opened too.</summary>
        static void Unzip(byte[] bytes, string prefix, Dictionary<string, byte[]> files)
        {
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            foreach (var e in zip.Entries)
            {
                // An entry with an empty name is a folder.
                if (e.Name.Length == 0) continue;   // a folder
                var ms = new MemoryStream();
                using (var s = e.Open()) s.CopyTo(ms);
                // Entries of an inner zip are keyed under the outer path: a.shp inside inner.zip
                // becomes "inner.zip/a.shp", so sibling lookups stay inside the same inner zip. A
                // later entry with the same key overwrites the earlier one.
                if (e.FullName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    Unzip(ms.ToArray(), prefix + e.FullName + "/", files);
                else
                    files[prefix + e.FullName] = ms.ToArray();
            }
        }

        /// <summary>The shapefiles as layers and the placed pictures as images; whatever is left
        /// out is said in the notes.</summary>
        static MamagPack Read(Dictionary<string, byte[]> files)
        {
            var pack = new MamagPack();
            // Sorted by path without regard to case, so layers and notes come in a fixed order,
            // and the colours ToAnswer gives follow it.
            foreach (var path in files.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                // The stem keeps the folder while the name does not: "plan/Roads.shp" has stem
                // "plan/Roads" and name "Roads".
                var stem = path.Substring(0, path.Length - ext.Length);
                var name = Path.GetFileNameWithoutExtension(path);
                if (ext == ".shp")
                {
                    try
                    {
                        // A missing .dbf or .cpg arrives as null; Layer and Dbf fall back for
                        // both.
                        var layer = Layer(files[path], Sibling(files, stem, ".dbf"), Sibling(files, stem, ".cpg"));
                        if (layer == null) { pack.Notes.Add("השכבה " + name + ": סוג צורה שלא נתמך."); continue; }
                        layer.File = path;
                        layer.Name = name;
                        if (layer.Features.Count == 0) pack.Notes.Add("השכבה " + name + " ריקה.");
                        else pack.Layers.Add(layer);
                    }
                    catch (Exception e) when (e is EndOfStreamException || e is ArgumentException || e is IndexOutOfRangeException)
                    {
                        // The catch covers a truncated or malformed file: BitConverter reading
                        // past the end throws ArgumentException (or its out-of-range subclass),
                        // and indexing past the end throws IndexOutOfRangeException.
                        Log.Write("mamag: " + path + " " + e.Message);
                        pack.Notes.Add("השכבה " + name + " לא נקראה: הקובץ פגום.");
                    }
                }
                else if (Pictures.Contains(ext))
                {
                    var bytes = files[path];
                    int w = 0, h = 0;
                    Affine t = null;
                    if (ext == ".tif" || ext == ".tiff")
                    {
                        // Tiff reads the size before it looks for geo tags, so a TIFF without tags
                        // still gives w and h and can be placed by a world file below.
                        try { t = GeoRef.Tiff(new MemoryStream(bytes), out _, out w, out h); }
                        catch (Exception e) { Log.Write("mamag: " + path + " " + e.Message); }
                    }
                    else if (ext == ".png" && Pptx.PngSize(bytes) is { } size) { w = size[0]; h = size[1]; }
                    else if (JpegSize(bytes) is { } jsize) { w = jsize[0]; h = jsize[1]; }
                    if (t == null)
                    {
                        // Tries the names in WorldNames order: for "plan/map.jpg" that is
                        // plan/map.jgw, then plan/map.jpgw, then plan/map.wld.
                        var world = GeoRef.WorldNames(path).Select(n => Sibling(files, stem, "." + n)).FirstOrDefault(b => b != null);
                        if (world != null) t = GeoRef.World(Encoding.ASCII.GetString(world));
                    }
                    // A picture needs both a transform and a positive size, since its frame is
                    // worked out from the two.
                    if (t == null || w <= 0 || h <= 0)
                    {
                        pack.Notes.Add("התמונה " + Path.GetFileName(path) + " בלי מיקום (world file): לא תיובא.");
                        continue;
                    }
                    // File is the name without folder or extension; Extension keeps the dot.
                    pack.Images.Add(new MamagImage { File = name, Extension = ext, Bytes = bytes, Frame = t.Frame(w, h) });
                }
            }
            return pack;
        }

        /// <summary>
        /// An exact lookup, ignoring case through the map's comparer.
        /// </summary>
        static byte[] Sibling(Dictionary<string, byte[]> files, string stem, string ext) =>
            files.TryGetValue(stem + ext, out var b) ? b : null;

        /// <summary>Width and height from a JPEG's frame header; null when there is none.</summary>
        static int[] JpegSize(byte[] b)
        {
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
            int i = 2;
            // Walks the marker segments after the FF D8 start. The loop stops at any byte that is
            // not FF (image data, for one) or when too few bytes are left to read a frame's size.
            while (i + 9 < b.Length && b[i] == 0xFF)
            {
                int marker = b[i + 1], len = (b[i + 2] << 8) | b[i + 3];
                // Markers C0 to CF carry a frame header, except C4, C8 and CC. In that header the
                // height is at i+5..6 and the width at i+7..8, big-endian, returned as width then
                // height; bytes 01 00 at i+5 give a height of 256.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return new[] { (b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6] };
                // The two-byte length counts itself but not the marker, hence the extra 2.
                i += 2 + len;
            }
            return null;
        }

        /// <summary>One shapefile and its attributes. Points, lines and polygons, with or without Z
        /// and M; null for any other kind (multipatch). A feature's properties are its DBF row.</summary>
        static MamagLayer Layer(byte[] shp, byte[] dbf, byte[] cpg)
        {
            // The shape type is at byte 32, little-endian. Its last digit picks the geometry: 13
            // (a line with Z) is "line", 25 is "polygon". Type 31 ends in 1 but is not a point, so
            // it is ruled out first.
            var kind = BitConverter.ToInt32(shp, 32);
            var geom = kind == 31 ? null : kind % 10 == 1 || kind % 10 == 8 ? "point" : kind % 10 == 3 ? "line" : kind % 10 == 5 ? "polygon" : null;
            if (geom == null) return null;
            // Without a .dbf every feature gets an empty property list.
            var rows = dbf == null ? new List<List<KeyValuePair<string, string>>>() : Dbf(dbf, cpg);
            var layer = new MamagLayer { Geom = geom };

            // Records start after the 100-byte file header.
            int at = 100, record = 0;
            while (at + 12 <= shp.Length)
            {
                // A record's content length is big-endian and counted in 16-bit words: 10 words is
                // 20 bytes.
                int length = BE(shp, at + 4) * 2;
                // A length under 4 cannot hold the shape type, and a zero length would never move
                // at forward.
                if (length < 4) break;
                int c = at + 8;
                int type = BitConverter.ToInt32(shp, c);
                // Rows are matched to records by position in the file, and the id is that position
                // counted from 1.
                var props = record < rows.Count ? rows[record] : new List<KeyValuePair<string, string>>();
                var id = (record + 1).ToString();
                record++;
                // at moves on before any continue, so a skipped record still advances the walk.
                at = c + length;
                // Dbf gives null for a deleted row, so that shape is left out.
                if (type == 0 || props == null) continue;   // a null shape, or a deleted row

                if (type % 10 == 1)
                {
                    // X and Y follow the 4-byte type; Z and M are not read.
                    layer.Features.Add(new Feature { Id = id, Point = Pt(shp, c + 4), Props = props });
                    continue;
                }
                // Offset 36 is past the type and the 32-byte bounding box: the part count, or for
                // a multipoint the point count.
                int parts = BitConverter.ToInt32(shp, c + 36);
                if (type % 10 == 8)
                {
                    // Each point of a multipoint becomes its own feature with the same id and
                    // properties. The points start at offset 40, 16 bytes each.
                    for (int p = 0; p < parts; p++)   // for a multipoint this is the number of points
                        layer.Features.Add(new Feature { Id = id, Point = Pt(shp, c + 40 + 16 * p), Props = props });
                    continue;
                }
                int points = BitConverter.ToInt32(shp, c + 40);
                // The part start indexes begin at 44 and the points follow them: with 2 parts the
                // points start at c+52.
                int first = c + 44 + 4 * parts;
                var lists = new List<List<double[]>>();
                for (int p = 0; p < parts; p++)
                {
                    int from = BitConverter.ToInt32(shp, c + 44 + 4 * p);
                    // A part runs up to the next part's start, or to the point count for the last
                    // one. Starts 0 and 5 with 9 points give points 0–4 and 5–8.
                    int to = p + 1 < parts ? BitConverter.ToInt32(shp, c + 48 + 4 * p) : points;
                    lists.Add(Enumerable.Range(from, to - from).Select(k => Pt(shp, first + 16 * k)).ToList());
                }
                // A polygon keeps all its parts as rings of one feature; a line becomes one
                // feature per part, each with the same id.
                if (type % 10 == 5)
                    layer.Features.Add(new Feature { Id = id, Rings = lists, Props = props });
                else
                    foreach (var path in lists)
                        layer.Features.Add(new Feature { Id = id, Path = path, Props = props });
            }
            return layer;
        }

        /// <summary>
        /// Two little-endian doubles, X then Y.
        /// </summary>
        static double[] Pt(byte[] b, int at) => new[] { BitConverter.ToDouble(b, at), BitConverter.ToDouble(b, at + 8) };

        /// <summary>
        /// Record header fields are big-endian, unlike the rest of the file.
        /// </summary>
        static int BE(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

        /// <summary>The rows of a DBF table as name/value pairs, values trimmed; a deleted row is
        /// null. Text is read in the code page the .cpg names, else the one the header's language
        /// byte names, else Hebrew Windows (1255).</summary>
        static List<List<KeyValuePair<string, string>>> Dbf(byte[] b, byte[] cpg)
        {
            // Byte 29 of the header is the language byte passed to CodePage.
            var enc = CodePage(cpg == null ? null : System.Text.Encoding.ASCII.GetString(cpg).Trim(), b[29]);
            // Record count at 4 (32-bit), header length at 8 and record length at 10 (16-bit), all
            // little-endian.
            int count = BitConverter.ToInt32(b, 4), header = BitConverter.ToInt16(b, 8), size = BitConverter.ToInt16(b, 10);
            var fields = new List<(string Name, int Length)>();
            // Field descriptors are 32 bytes each, from byte 32 up to the 0D terminator or the end
            // of the header. The name is the first 11 bytes, cut at the first NUL, and the field
            // length is at offset 16.
            for (int at = 32; at + 32 <= header && b[at] != 0x0D; at += 32)
            {
                var name = System.Text.Encoding.ASCII.GetString(b, at, 11).Split('\0')[0].Trim();
                fields.Add((name, b[at + 16]));
            }
            var rows = new List<List<KeyValuePair<string, string>>>();
            // Stops early when the file is shorter than the count says, so records past the end
            // get empty properties.
            for (int r = 0; r < count && header + (r + 1) * size <= b.Length; r++)
            {
                int at = header + r * size;
                // Every record starts with a flag byte: '*' marks a deleted row, which comes back
                // as null; otherwise the flag is skipped.
                if (b[at] == (byte)'*') { rows.Add(null); continue; }
                at++;
                var row = new List<KeyValuePair<string, string>>();
                foreach (var f in fields)
                {
                    // Every field is read as text whatever its type, so numbers keep their padded
                    // text form, trimmed.
                    row.Add(new KeyValuePair<string, string>(f.Name, enc.GetString(b, at, f.Length).Trim().TrimEnd('\0')));
                    at += f.Length;
                }
                rows.Add(row);
            }
            return rows;
        }

        static Encoding CodePage(string cpg, byte language)
        {
            // Registers the code-page provider so Windows pages such as 1255 can be had on .NET
            // Core; it is called again for every table read.
            System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (cpg != null)
            {
                // "UTF-8" and "utf8" both match.
                if (cpg.Replace("-", "").Equals("UTF8", StringComparison.OrdinalIgnoreCase)) return System.Text.Encoding.UTF8;
                // Only the digits are kept, so "ANSI 1255" and "CP1255" both give 1255. A page
                // that cannot be found throws and falls to the language byte.
                var digits = new string(cpg.Where(char.IsDigit).ToArray());
                if (digits.Length > 0 && int.TryParse(digits, out var page))
                    try { return System.Text.Encoding.GetEncoding(page); } catch (Exception) { }
            }
            // A language byte of 0x57 picks 1252; any other value picks 1255.
            return System.Text.Encoding.GetEncoding(language == 0x57 ? 1252 : 1255);
        }

        /// <summary>The layers as an answer to draw, with a catalog of one source that names and
        /// colours them.</summary>
        public static (Answer, Catalog) ToAnswer(List<MamagLayer> layers)
        {
            // Every layer shares one source, marked live and ready.
            var source = new Source { Id = "mamag", Name = "ממ״ג", Status = "live", Ready = true };
            var answer = new Answer();
            for (int i = 0; i < layers.Count; i++)
            {
                var l = layers[i];
                // Colours repeat after eight layers, so the ninth takes the first again. The same
                // style serves light and dark, and only point layers get a glyph.
                var style = new Style
                {
                    Stroke = Colours[i % Colours.Length], LwMm = 0.25,
                    Glyph = l.Geom == "point" ? "point" : null,
                };
                // Ids run "mamag-1", "mamag-2" and so on, in the order of the list, and tie each
                // answer layer to its sublayer.
                var id = source.Id + "-" + (i + 1);
                source.Layers.Add(new SubLayer
                {
                    Id = id, Name = "ממ״ג " + l.Name, Geom = l.Geom, Default = true,
                    Light = style, Dark = style,
                });
                answer.Layers.Add(new AnswerLayer { Id = id, Source = source.Id, Features = l.Features });
            }

            var points = answer.Layers.SelectMany(a => a.Features).SelectMany(f =>
                f.Rings?.SelectMany(r => r) ?? f.Path ?? (f.Point != null ? new List<double[]> { f.Point } : new List<double[]>())).ToList();
            if (points.Count > 0)
            {
                answer.Bbox = Itm.BboxOf(points);
                var side = Math.Max(answer.Bbox[2] - answer.Bbox[0], answer.Bbox[3] - answer.Bbox[1]);
                // The larger side over 400, rounded to 0.1 and at least 0.5: a side of 1000 gives
                // 2.5, and a side of 120 gives 0.3, which is raised to 0.5. With no points the
                // bounding box stays unset and the height is 1.
                answer.TextHeight = Math.Max(0.5, Math.Round(side / 400, 1));
            }
            else answer.TextHeight = 1;
            return (answer, new Catalog { Sources = { source } });
        }
    }
}
