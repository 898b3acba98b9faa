// A plain stand-in of the maker's site for this project: the plane geometry (ITM metres) its answers are computed
// with, and a small PNG writer for the analysis pictures. Not the real site.
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Elvabex.Stubs;

public static partial class SiteServer
{
    /// <summary>A geometry as parts of points: a polygon's rings, a line's one path, a point alone.</summary>
    sealed class Shape
    {
        public string Type;
        public List<List<double[]>> Parts = new();
        public IEnumerable<double[]> Points => Parts.SelectMany(p => p);
        public List<double[]> Outer => Parts[0];
    }

    static double[] Pt(JsonNode n) => new[] { (double)n[0], (double)n[1] };
    static List<double[]> Pts(JsonNode n) => (n as JsonArray)?.Select(Pt).ToList();

    static Shape ShapeOf(JsonNode geometry)
    {
        var s = new Shape { Type = S(geometry, "type") };
        var c = geometry["coordinates"];
        if (s.Type == "Polygon") s.Parts.AddRange(c.AsArray().Select(Pts));
        else if (s.Type == "LineString") s.Parts.Add(Pts(c));
        else s.Parts.Add(new List<double[]> { Pt(c) });
        return s;
    }

    static JsonObject Polygon(IEnumerable<double[]> ring) => new()
    {
        ["type"] = "Polygon",
        ["coordinates"] = new JsonArray(Arr(ring.Select(p => (JsonNode)Nums(p[0], p[1])))),
    };

    static List<double[]> BoxRing(double[] b) => new()
        { new[] { b[0], b[1] }, new[] { b[2], b[1] }, new[] { b[2], b[3] }, new[] { b[0], b[3] }, new[] { b[0], b[1] } };

    static double[] BoxOf(IEnumerable<double[]> pts)
    {
        var l = pts.ToList();
        return new[] { l.Min(p => p[0]), l.Min(p => p[1]), l.Max(p => p[0]), l.Max(p => p[1]) };
    }

    static double[] Centre(List<double[]> ring)
    {
        var open = ring.Count > 1 && ring[0][0] == ring[^1][0] && ring[0][1] == ring[^1][1] ? ring.Take(ring.Count - 1).ToList() : ring;
        return new[] { open.Average(p => p[0]), open.Average(p => p[1]) };
    }

    static double AreaOf(List<double[]> ring)
    {
        double a = 0;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) a += ring[j][0] * ring[i][1] - ring[i][0] * ring[j][1];
        return Math.Abs(a / 2);
    }

    /// <summary>Even-odd point in ring.</summary>
    static bool Inside(double[] p, List<double[]> ring)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            if (ring[i][1] > p[1] != ring[j][1] > p[1]
                && p[0] < (ring[j][0] - ring[i][0]) * (p[1] - ring[i][1]) / (ring[j][1] - ring[i][1]) + ring[i][0])
                inside = !inside;
        return inside;
    }

    static bool Cross(double[] a, double[] b, double[] c, double[] d)
    {
        static double Side(double[] o, double[] p, double[] q) => (p[0] - o[0]) * (q[1] - o[1]) - (p[1] - o[1]) * (q[0] - o[0]);
        double d1 = Side(c, d, a), d2 = Side(c, d, b), d3 = Side(a, b, c), d4 = Side(a, b, d);
        return (d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0);
    }

    /// <summary>Whether a geometry touches the area's ring: a point of one inside the other, or edges crossing.</summary>
    static bool Meets(Shape s, List<double[]> ring)
    {
        double[] a = BoxOf(s.Points), b = BoxOf(ring);
        if (a[2] < b[0] || b[2] < a[0] || a[3] < b[1] || b[3] < a[1]) return false;
        if (s.Points.Any(p => Inside(p, ring))) return true;
        if (s.Type == "Polygon" && ring.Any(p => Inside(p, s.Outer))) return true;
        foreach (var part in s.Parts)
            for (int i = 1; i < part.Count; i++)
                for (int j = 1; j < ring.Count; j++)
                    if (Cross(part[i - 1], part[i], ring[j - 1], ring[j])) return true;
        return false;
    }

    /// <summary>An RGB picture as a PNG file.</summary>
    static byte[] Png(int w, int h, Func<int, int, byte[]> rgb)
    {
        var raw = new MemoryStream();
        for (int y = 0; y < h; y++)
        {
            raw.WriteByte(0);
            for (int x = 0; x < w; x++) raw.Write(rgb(x, y));
        }
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw.ToArray());
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", [.. Be(w), .. Be(h), 8, 2, 0, 0, 0]);
        Chunk(png, "IDAT", packed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();

        static byte[] Be(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        static void Chunk(Stream s, string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (var b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            s.Write(Be(data.Length));
            s.Write(body);
            s.Write(Be((int)~crc));
        }
    }

    /// <summary>A PNG's width and height from its header, or null.</summary>
    static int[] PngSize(byte[] png) => png.Length >= 24 && png[12] == 'I' && png[13] == 'H'
        ? new[] { png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23] }
        : null;

    static byte[] Rgb(string hex) => Convert.FromHexString(hex.TrimStart('#'));

    static string Blend(string from, string to, double t)
    {
        byte[] a = Rgb(from), b = Rgb(to);
        return "#" + Convert.ToHexString(a.Zip(b, (x, y) => (byte)Math.Round(x + (y - x) * t)).ToArray());
    }
}
