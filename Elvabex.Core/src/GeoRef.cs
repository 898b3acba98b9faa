using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Elvabex.Core
{
    /// <summary>Where a picture says it lies: its own GeoTIFF tags, or a world file beside it.
    /// Transform maps a picture point (column, row from the top-left corner) to map
    /// coordinates; Epsg is the coordinate system, 0 when the file does not say.</summary>
    public sealed class GeoRef
    {
        public int Epsg;
        public Affine Transform;
        public string Source;

        /// <summary>The Israeli TM Grid and its newer realisations, all ITM metres.</summary>
        public static bool IsItm(int epsg) => epsg == 2039 || epsg == 6984 || epsg == 6991;

        /// <summary>The GeoTIFF tags first, then a world file; null when neither places the picture.</summary>
        public static GeoRef Read(string imagePath)
        {
            int epsg = 0;
            var ext = Path.GetExtension(imagePath).ToLowerInvariant();
            if (ext == ".tif" || ext == ".tiff")
            {
                Affine tags = null;
                try { using var f = File.OpenRead(imagePath); tags = Tiff(f, out epsg, out _, out _); }
                catch (Exception e) { Log.Write("georef: " + e.Message); }
                if (tags != null) return new GeoRef { Epsg = epsg, Transform = tags, Source = "GeoTIFF" };
            }

            var world = WorldNames(imagePath).Select(n => Path.ChangeExtension(imagePath, n)).FirstOrDefault(File.Exists);
            if (world == null) return null;
            var t = World(File.ReadAllText(world));
            return t == null ? null : new GeoRef { Epsg = epsg, Transform = t, Source = Path.GetFileName(world) };
        }

        /// <summary>The extensions a picture's world file may have: .tfw for .tif (first and last
        /// letter and w), .tifw (the extension and w), or .wld.</summary>
        internal static string[] WorldNames(string imagePath)
        {
            var ext = Path.GetExtension(imagePath).TrimStart('.');
            if (ext.Length == 0) return new[] { "wld" };
            return new[] { "" + ext[0] + ext[ext.Length - 1] + "w", ext + "w", "wld" };
        }

        /// <summary>Six numbers, one a line: A, D, B, E, C, F, where C and F are the centre of the
        /// top-left pixel. The transform starts from that pixel's corner instead.</summary>
        internal static Affine World(string text)
        {
            var v = new List<double>();
            foreach (var line in text.Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                if (!double.TryParse(line.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return null;
                v.Add(d);
                if (v.Count == 6) break;
            }
            if (v.Count < 6) return null;
            double a = v[0], d1 = v[1], b = v[2], e = v[3];
            return new Affine { A = a, B = b, C = v[4] - a / 2 - b / 2, D = d1, E = e, F = v[5] - d1 / 2 - e / 2 };
        }

        const int PixelScale = 33550, Tiepoint = 33922, Transformation = 34264, GeoKeys = 34735;

        /// <summary>A classic TIFF's first directory: its width and height; ModelTransformation, or
        /// ModelPixelScale with a ModelTiepoint; and the EPSG code of the ProjectedCSTypeGeoKey
        /// (3072), else of the GeographicTypeGeoKey (2048).</summary>
        internal static Affine Tiff(Stream f, out int epsg, out int width, out int height)
        {
            epsg = width = height = 0;
            var r = new BinaryReader(f);
            var order = r.ReadUInt16();
            bool big = order == 0x4D4D;
            if (!big && order != 0x4949) return null;
            ushort U16() { var x = r.ReadBytes(2); if (big) Array.Reverse(x); return BitConverter.ToUInt16(x, 0); }
            uint U32() { var x = r.ReadBytes(4); if (big) Array.Reverse(x); return BitConverter.ToUInt32(x, 0); }
            double F64() { var x = r.ReadBytes(8); if (big) Array.Reverse(x); return BitConverter.ToDouble(x, 0); }
            if (U16() != 42) return null;
            f.Position = U32();

            var found = new Dictionary<int, (int Type, uint Count, long At)>();
            int n = U16();
            for (int i = 0; i < n; i++)
            {
                var tag = U16(); var type = U16(); var count = U32();
                long here = f.Position;
                int size = type == 12 ? 8 : type == 3 ? 2 : 4;
                found[tag] = (type, count, size * count <= 4 ? here : U32());
                f.Position = here + 4;
            }

            int Size(int tag)
            {
                if (!found.TryGetValue(tag, out var e)) return 0;
                f.Position = e.At;
                return e.Type == 3 ? U16() : (int)U32();
            }
            width = Size(256);
            height = Size(257);

            double[] Doubles(int tag)
            {
                if (!found.TryGetValue(tag, out var e) || e.Type != 12) return null;
                f.Position = e.At;
                return Enumerable.Range(0, (int)e.Count).Select(_ => F64()).ToArray();
            }

            if (found.TryGetValue(GeoKeys, out var k) && k.Type == 3)
            {
                f.Position = k.At;
                var keys = Enumerable.Range(0, (int)k.Count).Select(_ => (int)U16()).ToArray();
                int projected = 0, geographic = 0;
                for (int i = 4; i + 3 < keys.Length && i < 4 + 4 * keys[3]; i += 4)
                {
                    if (keys[i + 1] != 0) continue;   // the value sits elsewhere: not a code
                    if (keys[i] == 3072) projected = keys[i + 3];
                    if (keys[i] == 2048) geographic = keys[i + 3];
                }
                epsg = projected != 0 && projected != 32767 ? projected : geographic != 32767 ? geographic : 0;
            }

            var m = Doubles(Transformation);
            if (m != null && m.Length >= 8)
                return new Affine { A = m[0], B = m[1], C = m[3], D = m[4], E = m[5], F = m[7] };
            var scale = Doubles(PixelScale);
            var tie = Doubles(Tiepoint);
            if (scale == null || tie == null || scale.Length < 2 || tie.Length < 6) return null;
            return new Affine
            {
                A = scale[0], B = 0, C = tie[3] - tie[0] * scale[0],
                D = 0, E = -scale[1], F = tie[4] + tie[1] * scale[1],
            };
        }
    }
}
