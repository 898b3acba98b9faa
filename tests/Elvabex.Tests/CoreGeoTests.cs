/*
 * Tests the Core's grid and drawing helpers: ITM place parsing and box limits, the offset between
 * drawing and grid coordinates, layer, colour, lineweight and MText conversion, the
 * blocked-command check, GeoTIFF georeferencing, presentation packaging and the message a failed
 * pack download gives. Each test builds its input in memory or in a fresh temp folder and asserts
 * only on public results, so no state passes between tests. GeoTiff and Png forge just enough of a
 * file header for the readers under test.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Elvabex.Core;
using Xunit;

namespace Elvabex.Tests;

/// <summary>The rules of the grid, naming, guard, georeference, slides and ממ״ג classes.</summary>
public class CoreGeoTests
{
    // ----- Itm ---------------------------------------------------------------------------------

    [Fact]
    public void ParsePlace_reads_itm_coordinates()
    {
        // A comma-separated pair becomes Xy in x, y order, and the half metre survives parsing.
        Assert.Equal(new double[] { 180000.5, 650000 }, Itm.ParsePlace("180000.5, 650000").Xy);
    }

    [Fact]
    public void ParsePlace_takes_anything_else_as_an_address()
    {
        // Text that is not two numbers is returned unchanged as the address, comma included, with
        // Xy left null.
        var p = Itm.ParsePlace("הרצל 5, תל אביב");
        Assert.Equal("הרצל 5, תל אביב", p.Address);
        Assert.Null(p.Xy);
    }

    [Fact]
    public void ParsePlace_refuses_coordinates_outside_israel_and_an_empty_text()
    {
        // "12, 34" parses as numbers but lies outside the grid's range, so it yields an error
        // rather than an address; whitespace-only text is an error too.
        Assert.Contains("רשת ישראל", Itm.ParsePlace("12, 34").Error);
        Assert.NotNull(Itm.ParsePlace("  ").Error);
    }

    [Fact]
    public void SideCheck_refuses_a_box_longer_than_the_layer_allows()
    {
        // A box is minX, minY, maxX, maxY. A 2000 m side equal to the limit passes, a limit of 0
        // turns the check off even for 9000 m, and a 3000 m side gives a message naming the layer.
        Assert.Null(Itm.SideCheck(new double[] { 0, 0, 2000, 500 }, 2000, "חלקות"));
        Assert.Null(Itm.SideCheck(new double[] { 0, 0, 9000, 9000 }, 0, "חלקות"));
        Assert.Contains("חלקות", Itm.SideCheck(new double[] { 0, 0, 3000, 500 }, 2000, "חלקות"));
    }

    [Fact]
    public void Drawing_is_itm_plus_the_offset()
    {
        var off = new double[] { 10, -20 };
        // ITM is the drawing point minus the offset, so FromItm of (5, 25) gives (15, 5) and ToItm
        // restores it; for the box, 0 - 10 = -10 and 0 - (-20) = 20.
        Assert.Equal(new double[] { 5, 25 }, Itm.ToItm(Itm.FromItm(new double[] { 5, 25 }, off), off));
        Assert.Equal(new double[] { -10, 20, 0, 40 }, Itm.BoxToItm(new double[] { 0, 0, 10, 20 }, off));
    }

    // ----- AcadNames ---------------------------------------------------------------------------

    [Fact]
    public void LayerName_prefixes_and_replaces_illegal_characters()
    {
        // Each slash, colon and backslash becomes a hyphen after the fixed prefix; Hebrew letters
        // are kept as they are.
        Assert.Equal("ELVABEX-a-b-c-d", AcadNames.LayerName("a/b:c\\d"));
        Assert.Equal("ELVABEX-חלקות", AcadNames.LayerName("חלקות"));
    }

    [Fact]
    public void Rgb_reads_hex_and_refuses_the_rest()
    {
        // Only "#RRGGBB" text converts; a colour name or null gives null rather than an exception.
        Assert.Equal(new byte[] { 255, 128, 0 }, AcadNames.Rgb("#FF8000"));
        Assert.Null(AcadNames.Rgb("red"));
        Assert.Null(AcadNames.Rgb(null));
    }

    [Fact]
    public void NearestAci_finds_the_palette_colour()
    {
        // The expected indices pin the palette lookup: near-pure red gives 1, darker red gives 12,
        // orange gives 30 and mid grey gives 250.
        Assert.Equal(1, AcadNames.NearestAci(250, 5, 5));
        Assert.Equal(12, AcadNames.NearestAci(204, 0, 0));
        Assert.Equal(30, AcadNames.NearestAci(255, 127, 0));
        Assert.Equal(250, AcadNames.NearestAci(51, 51, 51));
        Assert.Equal(7, AcadNames.NearestAci(0, 0, 0));          // black is 7, as white is
    }

    [Fact]
    public void Lineweight_is_the_nearest_autocad_weight()
    {
        // 0.25 mm maps exactly to 25, 0.52 rounds to the nearest listed weight, 53, and a zero
        // width gives -3.
        Assert.Equal(25, AcadNames.Lineweight(0.25));
        Assert.Equal(53, AcadNames.Lineweight(0.52));
        Assert.Equal(-3, AcadNames.Lineweight(0));
    }

    [Fact]
    public void MTextEscape_breaks_lines_and_escapes_codes()
    {
        // A newline becomes \P and braces and backslashes gain an escaping backslash; the C#
        // literals double every backslash.
        Assert.Equal("a\\Pb \\{x\\} \\\\", AcadNames.MTextEscape("a\nb {x} \\"));
    }

    // ----- CommandGuard ------------------------------------------------------------------------

    [Fact]
    public void CommandGuard_strips_prefixes_and_ignores_case()
    {
        // Leading underscore, dot, apostrophe and spaces are stripped and case is ignored, so
        // qsave and NetLoad match the block list while line does not; empty text is not blocked.
        Assert.True(CommandGuard.IsBlocked("_.qsave"));
        Assert.True(CommandGuard.IsBlocked(" 'NetLoad"));
        Assert.False(CommandGuard.IsBlocked("_.line"));
        Assert.False(CommandGuard.IsBlocked(""));
    }

    // ----- GeoRef ------------------------------------------------------------------------------

    [Fact]
    public void GeoRef_reads_geotiff_tags_and_the_epsg_key()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var tif = Path.Combine(dir, "b.tif");
        // Pixel scale 2 and a tiepoint that maps pixel (0, 0) to (150000, 700000).
        File.WriteAllBytes(tif, GeoTiff(2039, scale: 2, tieX: 150000, tieY: 700000));

        var g = GeoRef.Read(tif);

        Assert.Equal(2039, g.Epsg);
        Assert.True(GeoRef.IsItm(g.Epsg));
        // Pixel (10, 20) gives x = 150000 + 10 × 2 and y = 700000 - 20 × 2, because image rows run
        // south.
        Assert.Equal(new double[] { 150020, 700000 - 40 }, g.Transform.Apply(10, 20));
    }

    [Fact]
    public void GeoRef_is_null_without_a_place_and_IsItm_knows_the_grid()
    {
        var jpg = Path.Combine(Directory.CreateTempSubdirectory().FullName, "c.jpg");
        // A file holding only two JPEG start bytes has no georeference, so Read returns null.
        File.WriteAllBytes(jpg, new byte[] { 0xFF, 0xD8 });
        Assert.Null(GeoRef.Read(jpg));
        Assert.False(GeoRef.IsItm(4326));
    }

    /// <summary>A little-endian TIFF directory with width, height, pixel scale, tiepoint and one GeoKey.</summary>
    static byte[] GeoTiff(int epsg, double scale, double tieX, double tieY)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // "II" marks little-endian byte order, 42 is the TIFF magic number and the first directory
        // starts at offset 8, directly after this header.
        w.Write((byte)'I'); w.Write((byte)'I'); w.Write((ushort)42); w.Write(8u);
        const int entries = 5;
        // Data starts after the 8-byte header, the 2-byte entry count, 12 bytes per entry and the
        // 4-byte next-directory offset: 8 + 2 + 60 + 4 = 74.
        long data = 8 + 2 + entries * 12 + 4;
        // The pixel scale takes three doubles (24 bytes) and the tiepoint six (48 bytes); the
        // GeoKey shorts follow them.
        var scaleAt = data; var tieAt = scaleAt + 24; var keysAt = tieAt + 48;
        w.Write((ushort)entries);
        // Each entry holds the tag, the type (3 short, 12 double), the count, and either the value
        // itself when it fits in four bytes or the offset of the data.
        void Entry(ushort tag, ushort type, uint count, uint value) { w.Write(tag); w.Write(type); w.Write(count); w.Write(value); }
        Entry(256, 3, 1, 100);
        Entry(257, 3, 1, 50);
        Entry(33550, 12, 3, (uint)scaleAt);
        Entry(33922, 12, 6, (uint)tieAt);
        Entry(34735, 3, 8, (uint)keysAt);
        // A zero next-directory offset ends the directory chain.
        w.Write(0u);
        foreach (var d in new[] { scale, scale, 0 }) w.Write(d);
        foreach (var d in new[] { 0, 0, 0, tieX, tieY, 0 }) w.Write(d);
        // The GeoKey header is version 1, revision 1.0 and one key; key 3072, stored inline,
        // carries the EPSG code.
        foreach (var s in new ushort[] { 1, 1, 0, 1, 3072, 0, 1, (ushort)epsg }) w.Write(s);
        return ms.ToArray();
    }

    // ----- Pptx --------------------------------------------------------------------------------

    static byte[] Png(int width, int height)
    {
        // 33 bytes hold the PNG signature, the IHDR length and type, and then width and height,
        // converted to big-endian, at 16 and 20; the rest stays zero, which is enough for a size
        // reader.
        var b = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(width)).CopyTo(b, 16);
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(height)).CopyTo(b, 20);
        return b;
    }

    [Fact]
    public void Pptx_writes_every_part_and_every_relationship_resolves()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "deck.pptx");
        var footer = Pptx.Footer("פרויקט", new DateTime(2025, 3, 4), new List<string> { "מפות\nמפות", "רשות" });
        // The first title holds &, < and > to exercise XML escaping; the two pictures are wide and
        // tall respectively.
        Pptx.Write(path, new List<PptSlide>
        {
            new PptSlide { Title = "גיליון 1 & <א>", Png = Png(400, 200), Footer = footer },
            new PptSlide { Title = "גיליון 2", Png = Png(100, 300), Footer = footer },
        });

        using var zip = ZipFile.OpenRead(path);
        var names = zip.Entries.Select(e => e.FullName).ToHashSet();
        foreach (var part in new[] { "[Content_Types].xml", "_rels/.rels", "ppt/presentation.xml", "ppt/slideMasters/slideMaster1.xml",
                     "ppt/slideLayouts/slideLayout1.xml", "ppt/theme/theme1.xml", "ppt/slides/slide1.xml", "ppt/slides/slide2.xml",
                     "ppt/media/image1.png", "ppt/media/image2.png" })
            Assert.Contains(part, names);

        XNamespace rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        foreach (var rels in zip.Entries.Where(e => e.FullName.EndsWith(".rels")))
        {
            // A rels file sits in a _rels folder beside its source part, so going up two levels
            // gives the folder that targets are relative to; "_rels/.rels" gives the package root.
            var dir = Path.GetDirectoryName(Path.GetDirectoryName(rels.FullName))!;
            foreach (var r in XDocument.Load(rels.Open()).Root!.Elements(rel + "Relationship"))
            {
                // Rooting the path with "/" lets GetFullPath resolve ".." segments; the slash is
                // trimmed again so the result matches entry names.
                var target = Path.GetFullPath(Path.Combine("/" + dir, r.Attribute("Target")!.Value)).TrimStart('/');
                Assert.Contains(target, names);
            }
        }
        // Serializing the slide XML again turns the title's special characters into the entities
        // asserted below.
        var slide = XDocument.Load(zip.GetEntry("ppt/slides/slide1.xml")!.Open()).ToString();
        Assert.Contains("גיליון 1 &amp; &lt;א&gt;", slide);
        Assert.Contains("פרויקט · 04.03.2025", slide);
        Assert.Contains("מקורות: מפות · רשות", slide);
    }

    // ----- Mamag -------------------------------------------------------------------------------

    [Fact]
    public void Mamag_names_an_unreachable_pack_in_hebrew()
    {
        // Port 0 takes any free port; stopping the listener at once leaves a port nothing listens
        // on, so the download below cannot connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Assert.Null(Mamag.Load("http://127.0.0.1:" + port + "/none.zip", out var error));
        Assert.StartsWith("לא הצלחתי להוריד", error);
    }
}
