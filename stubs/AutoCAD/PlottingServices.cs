// A plain stand-in of the CAD host's plotting API for this project (not the real thing): a plot
// to a file writes a blank white PNG of the media's pixel size (read from the media name, e.g.
// XGA_(1024.00_x_768.00_Pixels)); nothing is drawn on it.
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.PlottingServices;

public enum ProcessPlotState { NotPlotting = 0 }

public enum MatchingPolicy { MatchEnabled = 2 }

public sealed class PlotInfo
{
    public ObjectId Layout { get; set; }
    public PlotSettings OverrideSettings { get; set; }
}

public sealed class PlotInfoValidator
{
    public MatchingPolicy MediaMatchingPolicy { get; set; }
    /// <summary>
    /// Does nothing here; AutoCAD checks the plot info against the device and fills in its
    /// validated settings.
    /// </summary>
    public void Validate(PlotInfo info) { }
}

public sealed class PlotPageInfo { }

public static class PlotFactory
{
    /// <summary>
    /// Always NotPlotting in this stub, even while a plot engine is between BeginPlot and EndPlot.
    /// </summary>
    public static ProcessPlotState ProcessPlotState => ProcessPlotState.NotPlotting;
    public static PlotEngine CreatePublishEngine() => new();
}

public sealed class PlotEngine : IDisposable
{
    private PlotInfo info;
    private string file;

    public void BeginPlot(object plotProgress, object parameters) { }

    public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
    {
        info = plotInfo;
        file = plotToFile ? fileName : null;
    }

    public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters) { }
    public void BeginGenerateGraphics(object parameters) { }
    public void EndGenerateGraphics(object parameters) { }
    public void EndPage(object parameters) { }

    public void EndDocument(object parameters)
    {
        if (file == null) return;
        var m = Regex.Match(info?.OverrideSettings?.CanonicalMediaName ?? "", @"(\d+)(?:\.\d+)?_x_(\d+)(?:\.\d+)?_Pixels");
        // A media name without a pixel size, or no override settings at all, gives a 640 by 480
        // image.
        int w = m.Success ? int.Parse(m.Groups[1].Value) : 640, h = m.Success ? int.Parse(m.Groups[2].Value) : 480;
        File.WriteAllBytes(file, BlankPng(w, h));
    }

    public void EndPlot(object parameters) { }
    public void Dispose() { }

    // An 8-bit greyscale PNG, every pixel white.
    private static byte[] BlankPng(int w, int h)
    {
        var raw = new byte[(w + 1) * h];
        for (int y = 0; y < h; y++) Array.Fill(raw, (byte)255, y * (w + 1) + 1, w);   // filter byte 0, then the row
        using var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, (uint)w);
        BigEndian(ihdr, 4, (uint)h);
        ihdr[8] = 8;   // bit depth; colour type 0 (grey), compression, filter, interlace all 0
        using var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[4];
        BigEndian(head, 0, (uint)data.Length);
        s.Write(head);
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(body);
        BigEndian(head, 0, Crc(body));
        s.Write(head);
    }

    private static uint Crc(byte[] bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (var b in bytes)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return c ^ 0xFFFFFFFF;
    }

    private static void BigEndian(byte[] a, int at, uint v)
    {
        a[at] = (byte)(v >> 24); a[at + 1] = (byte)(v >> 16); a[at + 2] = (byte)(v >> 8); a[at + 3] = (byte)v;
    }
}
