/*
 * Tests the Core's rule-keeping helpers: validation of other-drawing paths and saved Lisp
 * commands, the shapefile writer checked byte by byte, the JSON extract body, coordinate-frame
 * layout, grid-to-WGS84 conversion, picture alignment and error-report scrubbing. Small helpers
 * build inputs (P, Square) and read binary output (BigInt, Area). The shapefile tests each write
 * to a new temp folder and delete it when their asserts pass. The frame tests all use a 300 × 200
 * box unless they build their own.
 */
using System.Text;
using Elvabex.Core;
using Xunit;

namespace Elvabex.Tests;

/// <summary>The Core's own rules: other-file paths, saved-command checks, shapefiles, the extract
/// body, the coordinate frame, the grid to WGS84, picture alignment and error-report scrubbing.</summary>
public class CoreRulesTests
{
    // ----- OtherFile.Normalize

    [Theory]
    [InlineData("  ", "no path")]
    [InlineData("C:\\a\tb.dwg", "not a file path")]
    [InlineData("file:C:/a.dwg", "not web addresses")]
    [InlineData("\\\\?\\C:\\a.dwg", "device paths")]
    [InlineData("C:a.dwg", "a full path is needed")]
    [InlineData("C:\\a.dwg:x", "not a valid file path")]
    [InlineData("\\\\server\\a.dwg", "a network path is")]
    [InlineData("C:\\x\\COM1.old.dwg", "device names")]
    [InlineData("C:\\x\\a.dwg.bak", "only DWG or DXF")]
    public void Normalize_refuses_what_is_no_full_drawing_path(string path, string why)
    {
        // Normalize returns null with a reason: a tab is no path character, a drive without a
        // backslash is relative, a second colon is refused and ".bak" after ".dwg" is not a
        // drawing extension.
        Assert.Null(OtherFile.Normalize(path, out var reason));
        Assert.Contains(why, reason);
    }

    [Theory]
    [InlineData("  \"C:\\Work\\A.DWG\" ", "C:\\Work\\A.DWG")]
    [InlineData("//office/share/plans/p.dxf", "\\\\office\\share\\plans\\p.dxf")]
    public void Normalize_accepts_a_drive_or_network_drawing_path(string path, string tail)
    {
        // Surrounding spaces and quotes are trimmed, and forward slashes in a network path become
        // backslashes.
        var full = OtherFile.Normalize(path, out var why);
        Assert.Null(why);
        Assert.EndsWith(tail, full);                      // Windows gives it whole; elsewhere it stays a relative name
    }

    // ----- Lisp.Check

    [Fact]
    public void Check_accepts_one_defun_of_plain_drafting_code()
    {
        // A null result means accepted: one defun using getpoint, setvar, command with a literal
        // name and a vl- string function, with block and line comments mixed in.
        Assert.Null(Lisp.Check("Box2", ";| made by hand |;\n(defun c:box2 (/ p) ; corner\n"
            + "  (setq p (getpoint \"\\nCorner: \"))\n  (setvar \"OSMODE\" 0)\n"
            + "  (command \"_.RECTANG\" p '(10 10))\n  (vl-string-trim \" \" \"x\"))"));
    }

    /// <summary>
    /// The head of a valid defun shared by the code cases below; each case appends one fault and
    /// usually closes the form.
    /// </summary>
    const string Go = "(defun c:Go2 () ";

    /// <summary>
    /// Name cases cover a leading digit, the plugin's own prefix, command names and device names.
    /// Code cases cover control characters, an unclosed form, a second top-level form, load, file
    /// and COM functions, indirect or non-literal command calls, Lisp or xref in command text, even
    /// when built by strcat, protected system variables, redefining c: functions, nested defuns and
    /// network paths.
    /// </summary>
    [Theory]
    [InlineData("1box", "(defun c:1box () 1)", "must be 1 to 31")]
    [InlineData("ELVABEXgo", "(defun c:ELVABEXgo () 1)", "belong to the plugin")]
    [InlineData("co", "(defun c:co () 1)", "is an AutoCAD command")]
    [InlineData("exportpdf", "(defun c:exportpdf () 1)", "is an AutoCAD command")]
    [InlineData("COM1", "(defun c:COM1 () 1)", "reserved file name")]
    [InlineData("Go2", Go + "1)\f", "control characters")]
    [InlineData("Go2", Go + "(princ)", "does not read as AutoLISP")]
    [InlineData("Go2", Go + "1) (princ)", "exactly one form")]
    [InlineData("Go2", Go + "(load \"x.lsp\"))", "load is not allowed")]
    [InlineData("Go2", Go + "(vl-file-delete \"a\"))", "only the vl- string and list functions")]
    [InlineData("Go2", Go + "(vla-get-activedocument x))", "vla-… reaches COM")]
    [InlineData("Go2", Go + "(mapcar 'command l))", "may only be called directly")]
    [InlineData("Go2", Go + "(command p))", "the command's name as text")]
    [InlineData("Go2", Go + "(command \"_.LINE\" p \"(load x)\"))", "AutoLISP inside a command's text")]
    [InlineData("Go2", Go + "(command \"_.LINE\" p \"\" \"-xref\"))", "XREF is not allowed")]
    [InlineData("Go2", Go + "(command \"_.LINE\" p \"\" (strcat \"-XR\" \"EF\")))", "XREF is not allowed")]
    [InlineData("Go2", Go + "(command \"FILEDIA\" 0))", "FILEDIA may not be changed")]
    [InlineData("Go2", Go + "(setvar \"secureload\" 0))", "SECURELOAD may not be changed")]
    [InlineData("Go2", Go + "(setvar v 0))", "setvar needs")]
    [InlineData("Go2", Go + "(setq a 1 c:line nil))", "may not redefine c:line")]
    [InlineData("Go2", Go + "(defun helper () 1))", "may not define other functions")]
    [InlineData("Go2", Go + "(princ \"\\\\\\\\server\\\\x\"))", "another computer")]
    public void Check_refuses_names_and_code_a_saved_command_may_not_have(string name, string code, string why)
    {
        // Check returns a message on refusal; a null result also fails Assert.Contains, so an
        // accepted case fails this test.
        Assert.Contains(why, Lisp.Check(name, code));
    }

    // ----- Shp

    static double[] P(double x, double y) => new[] { x, y };

    /// <summary>
    /// Four corners running counter-clockwise from (x, y), without a closing point; the asserted
    /// counts show the writer adds it, giving five points per ring.
    /// </summary>
    static List<double[]> Square(double x, double y, double side) => new() { P(x, y), P(x + side, y), P(x + side, y + side), P(x, y + side) };

    /// <summary>
    /// Shapefile headers keep some integers big-endian; this reads four bytes in that order.
    /// </summary>
    static int BigInt(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

    /// <summary>Twice the signed area of a closed ring of n points stored from byte at.</summary>
    static double Area(byte[] b, int at, int n) => Enumerable.Range(0, n - 1).Sum(i =>
        BitConverter.ToDouble(b, at + 16 * i) * BitConverter.ToDouble(b, at + 16 * i + 24) - BitConverter.ToDouble(b, at + 16 * i + 16) * BitConverter.ToDouble(b, at + 16 * i + 8));

    /// <summary>
    /// A unique temp path that is not created here, so a test can check whether the writer made the
    /// folder.
    /// </summary>
    static string Folder() => Path.Combine(Path.GetTempPath(), "elvabex-shp-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Write_polygons_gives_a_shapefile_set_that_reads_back()
    {
        var dir = Folder();
        // A 10 × 10 outline with a 2 × 2 hole inside it.
        var house = new ShpFeature { Parts = { Square(0, 0, 10), Square(2, 2, 2) } };   // both counter-clockwise
        house.Props.Add(new("name", "בניין א"));
        house.Props.Add(new("use", "x"));
        var shed = new ShpFeature { Parts = { Square(20, 20, 10) } };
        shed.Props.Add(new("name", "b"));
        shed.Props.Add(new("h", "12"));
        // Two points cannot form a ring, so this feature is dropped and Write returns 2 of the 3.
        var line = new ShpFeature { Parts = { new() { P(0, 0), P(1, 1) } } };

        Assert.Equal(2, Shp.Write(dir, "bldg", ShpKind.Polygon, new() { house, line, shed }));
        var shp = File.ReadAllBytes(Path.Combine(dir, "bldg.shp"));
        var shx = File.ReadAllBytes(Path.Combine(dir, "bldg.shx"));
        var dbf = File.ReadAllBytes(Path.Combine(dir, "bldg.dbf"));

        // .shp: header, then a record of two closed rings: 5 + 5 points, parts at 0 and 5
        Assert.Equal(100 + 8 + 212 + 8 + 128, shp.Length);
        // File code 9994, file length in 16-bit words, record 1 with 106 words (212 bytes) of
        // content and, at byte 320, record 2. The content is 4 type + 32 box + 4 + 4 counts + 2 ×
        // 4 part starts + 10 × 16 point bytes = 212.
        Assert.Equal(new[] { 9994, shp.Length / 2, 1, 106, 2 }, new[] { 0, 24, 100, 104, 320 }.Select(at => BigInt(shp, at)));
        // The version and shape type are little-endian; 5 is polygon.
        Assert.Equal(new[] { 1000, 5 }, new[] { 28, 32 }.Select(at => BitConverter.ToInt32(shp, at)));
        // The file's bounding box covers both kept features, from (0, 0) to (30, 30).
        Assert.Equal(new[] { 0.0, 0, 30, 30 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToDouble(shp, 36 + 8 * i)));
        // The record content starts at 108: shape type, then a 32-byte box, then part count 2,
        // point count 10 and part starts 0 and 5; points follow from 160.
        Assert.Equal(new[] { 5, 2, 10, 0, 5 }, new[] { 108, 144, 148, 152, 156 }.Select(at => BitConverter.ToInt32(shp, at)));
        Assert.True(Area(shp, 160, 5) < 0);               // outer ring turned clockwise
        Assert.True(Area(shp, 160 + 80, 5) > 0);          // the hole stays counter-clockwise

        // .shx: the same header, then offset and length of each record in 16-bit words
        Assert.Equal(new[] { 9994, 58, 50, 106, 160, 64 }, new[] { 0, 24, 100, 104, 108, 112 }.Select(at => BigInt(shx, at)));
        // Offsets 50 and 160 words are bytes 100 and 320 of the .shp, and lengths 106 and 64 words
        // are its 212 and 128 content bytes; a 100-byte header plus 8 bytes per record gives 116.
        Assert.Equal(116, shx.Length);

        // .dbf: three text fields in first-seen order, each as wide as its longest UTF-8 value
        Assert.Equal(2, BitConverter.ToInt32(dbf, 4));
        // Header length is 32 + 32 per field + 1 terminator = 129; record length is 1 deletion
        // flag + 13 + 1 + 2 = 17.
        Assert.Equal(new[] { 32 + 3 * 32 + 1, 1 + 13 + 1 + 2 }, new[] { 8, 10 }.Select(at => (int)BitConverter.ToInt16(dbf, at)));
        // Field names are upper-cased into 11-byte slots, one descriptor every 32 bytes.
        Assert.Equal(new[] { "NAME", "USE", "H" }, new[] { 32, 64, 96 }.Select(at => Encoding.ASCII.GetString(dbf, at, 11).TrimEnd('\0')));
        // The width byte sits 16 bytes into each descriptor; the name field is 13 because the
        // house's name is six two-byte Hebrew letters plus a space in UTF-8.
        Assert.Equal(new byte[] { 13, 1, 2 }, new[] { 48, 80, 112 }.Select(at => dbf[at]));
        // The first record starts at 129 with a blank flag, the name, "x", and two spaces because
        // the house has no h.
        Assert.Equal(" בניין אx  ", Encoding.UTF8.GetString(dbf, 129, 17));
        // The shed's record pads "b" to 13, fills the missing use with one space, and ends with
        // "12".
        Assert.Equal(" b" + new string(' ', 13) + "12", Encoding.UTF8.GetString(dbf, 146, 17));
        // One byte follows the two 17-byte records.
        Assert.Equal(129 + 2 * 17 + 1, dbf.Length);

        Assert.Equal(Shp.ItmWkt, File.ReadAllText(Path.Combine(dir, "bldg.prj")));
        Assert.Equal("UTF-8"u8.ToArray(), File.ReadAllBytes(Path.Combine(dir, "bldg.cpg")));
        Assert.Equal((2, 2, 5), Shp.Count(Path.Combine(dir, "bldg")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Write_lines_keeps_paths_open_and_gives_an_attribute_free_table_an_ID_column()
    {
        var dir = Folder();
        var road = new ShpFeature { Parts = { new() { P(0, 0), P(5, 5) }, new() { P(1, 1), P(2, 2), P(3, 1) } } };
        // Two open parts with 2 + 3 points; line parts are not closed, so five points are written.
        Assert.Equal(1, Shp.Write(dir, "road", ShpKind.Line, new() { road }));
        var shp = File.ReadAllBytes(Path.Combine(dir, "road.shp"));
        var dbf = File.ReadAllBytes(Path.Combine(dir, "road.dbf"));

        // Shape type 3 is a polyline; below, 2 parts, 5 points and part starts 0 and 2.
        Assert.Equal(3, BitConverter.ToInt32(shp, 108));
        Assert.Equal(new[] { 2, 5, 0, 2 }, new[] { 144, 148, 152, 156 }.Select(at => BitConverter.ToInt32(shp, at)));
        // With no properties the table still gets one ID column, 1 byte wide.
        Assert.Equal("ID", Encoding.ASCII.GetString(dbf, 32, 11).TrimEnd('\0'));
        Assert.Equal(1, dbf[32 + 16]);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Write_writes_nothing_when_no_feature_has_enough_points()
    {
        var dir = Folder();
        var bad = new ShpFeature { Parts = { new() { P(0, 0), P(1, 1) } } };
        // A two-point polygon and an empty feature are both dropped, so nothing is written and the
        // folder is never created.
        Assert.Equal(0, Shp.Write(dir, "none", ShpKind.Polygon, new() { bad, new ShpFeature() }));
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void FieldNames_are_dbf_names_unique_regardless_of_case()
    {
        // Names are upper-cased and cut to 10 characters. A case-insensitive clash gets a digit,
        // shortened to fit (VERY_LON2). "שם", with no usable ASCII, and "9lives", starting with a
        // digit, fall back to F1 and F2.
        Assert.Equal(new[] { "NAME", "NAME2", "F1", "VERY_LONG_", "VERY_LON2", "F2" },
            Shp.FieldNames(new[] { "name", "Name", "שם", "very_long_field", "VERY_LONG_FIELD2", "9lives" }));
    }

    // ----- SiteData.Body

    [Fact]
    public void Body_rounds_the_bbox_to_a_centimetre_and_it_wins_over_a_polygon()
    {
        var r = new ExtractRequest
        {
            Bbox = new[] { 178000.123, 665000.456, 178100.999, 665100.001 },
            Polygon = new() { P(1, 2) },
            Layers = { "parcels", "plans" },
            ApprovedOnly = false,
        };
        // Values are rounded to two decimals (178000.123 to 178000.12, 178100.999 to 178101), and
        // the bbox is sent while the polygon is left out.
        Assert.Equal("{\"v\":1,\"layers\":[\"parcels\",\"plans\"],\"bbox\":[178000.12,665000.46,178101,665100],"
            + "\"options\":{\"approved_only\":false}}", Json.Write(SiteData.Body(r)));
    }

    [Fact]
    public void Body_sends_the_polygon_or_the_plans_and_interval_m_only_when_positive()
    {
        // Polygon points round the same way, a positive interval is sent, and approved_only
        // defaults to true.
        var polygon = new ExtractRequest { Polygon = new() { P(178000.111, 665000.999), P(178050, 665050) }, IntervalM = 5 };
        Assert.Equal("{\"v\":1,\"layers\":[],\"polygon\":[[178000.11,665001],[178050,665050]],"
            + "\"options\":{\"approved_only\":true,\"interval_m\":5}}", Json.Write(SiteData.Body(polygon)));

        // Plan numbers go out with an empty no_fill list, and the negative interval is left out.
        var plans = new ExtractRequest { PlanNumbers = new() { "101-0001" }, IntervalM = -1 };
        Assert.Equal("{\"v\":1,\"layers\":[],\"plans\":{\"numbers\":[\"101-0001\"],\"no_fill\":[]},"
            + "\"options\":{\"approved_only\":true}}", Json.Write(SiteData.Body(plans)));
    }

    // ----- CoordFrame

    static FrameGeometry Frame(CoordStyle s) => CoordFrame.Build(new[] { 0.0, 0, 300, 200 }, P(0, 0), s);

    [Theory]
    [InlineData(60, 10, 25, 25)]        // too small for four of any: the smallest
    [InlineData(-801, 0, 250, 250)]     // past 800 m: the large steps
    [InlineData(100, 5000, 250, 1000)]  // the largest step seen four times
    public void Choose_picks_the_step_family_by_span_and_the_largest_step_seen_four_times(double w, double h, int first, int step)
    {
        // marks[0] is the first step of the chosen family and b is the step picked; a negative
        // span is judged by its size, so -801 selects the large family.
        var (marks, b) = CoordFrame.Choose(w, h);
        Assert.Equal(first, marks[0]);
        Assert.Equal(step, b);
    }

    [Fact]
    public void Marks_are_the_multiples_within_the_range_ends_included_and_no_negative_zero()
    {
        // Multiples of the step within the range, ends included; points 1e-8 and 1e-10 inside the
        // ends still count as the ends, and the single mark in -10..10 must be +0.
        Assert.Equal(new[] { -100.0, -50, 0, 50, 100 }, CoordFrame.Marks(-120, 120, 50));
        Assert.Equal(new[] { 100.0, 150, 200 }, CoordFrame.Marks(100 + 1e-8, 200 - 1e-10, 50));
        Assert.False(double.IsNegative(Assert.Single(CoordFrame.Marks(-10, 10, 50))));
    }

    [Fact]
    public void Build_band_is_the_offset_unless_ticks_and_labels_need_more()
    {
        // With only Step set, the band equals the default offset, 25, and Rects[1] is the 300 ×
        // 200 box grown by 25 on each side, which is also the extents.
        var plain = Frame(new CoordStyle { Step = 100 });
        Assert.Equal(25, plain.Band, 9);
        Assert.False(plain.Widened);
        Assert.Equal(new[] { -25.0, -25, 325, 225 }, plain.Rects[1]);
        Assert.Equal(plain.Rects[1], plain.Extents);

        var big = Frame(new CoordStyle { Step = 100, Text = 0.16 });
        // Text 0.16 needs 30.6, which exceeds 25, so the band grows and Widened is set.
        Assert.Equal(5 + 4.8 + 16 + 4.8, big.Band, 9);     // tick, clear, text height, clear
        Assert.True(big.Widened);
    }

    [Fact]
    public void Build_leaves_ticks_off_the_inner_square_edges_and_crosses_inside_it()
    {
        var g = Frame(new CoordStyle { Step = 100 });
        Assert.Equal(6, g.Ticks.Count);                    // x 100, 200 and y 100, on both sides
        // The first tick stands at x = 100 on the bottom edge and runs 5 outward, to y = -5.
        Assert.Equal(new[] { 100.0, 0, 100, -5 }, g.Ticks[0]);
        Assert.Equal(4, g.Crosses.Count);                  // (100,100) and (200,100)

        var noInner = Frame(new CoordStyle { Step = 100, Inner = false });
        Assert.Equal(14, noInner.Ticks.Count);
    }

    [Fact]
    public void Build_labels_read_the_grid_and_drop_a_pushed_label_that_crowds_its_neighbour()
    {
        // The grid value of a label is the drawing value minus the offset, so the mark at x = 50
        // reads 178050, the only bottom label left.
        var g = CoordFrame.Build(new[] { 0.0, 0, 110, 40 }, P(-178000, -665000), new CoordStyle { Step = 50, Text = 0.16 });
        var bottom = g.Labels.Where(l => l.Rotation == 0 && l.Y < 0).ToList();
        Assert.Equal("178050", Assert.Single(bottom).Text);
        Assert.Equal(50, bottom[0].X);
        var left = g.Labels.Single(l => l.Rotation > 0 && l.X < 0);
        Assert.Equal("665000", left.Text);
        Assert.Equal(38.4 / 2, left.Y, 9);                 // pushed in to fit, nothing to crowd
        // Every label box stays within the frame's extents.
        Assert.All(g.Labels, l => Assert.True(l.Box[0] >= g.Extents[0] && l.Box[3] <= g.Extents[3]));
    }

    [Fact]
    public void CoordStyle_keeps_only_values_the_dialog_offers()
    {
        var path = Path.Combine(Path.GetTempPath(), "elvabex-frame-" + Guid.NewGuid().ToString("N") + ".txt");
        // Offset 0.3 gives 0.25 and Step 5 gives 0, "no" is not read as false so Left stays true,
        // "False" sets Top to false, and the junk line is ignored.
        File.WriteAllLines(path, new[] { "Offset=0.3", "Cross=0.06", "Step=5", "Left=no", "Top=False", "junk" });
        var odd = CoordStyle.Load(path);
        Assert.Equal((0.25, 0.06, 0, true, false), (odd.Offset, odd.Cross, odd.Step, odd.Left, odd.Top));
        File.Delete(path);
    }

    // ----- Wgs84

    [Fact]
    public void FromItm_gives_latitude_then_longitude_within_a_couple_of_metres()
    {
        // Reference: an exact inverse Transverse Mercator on GRS80 with the .prj's Helmert shift.
        var ll = Wgs84.FromItm(P(178000, 665000));
        // A tolerance of 0.00002 degrees is about 2 m of latitude.
        Assert.Equal(32.077535, ll[0], 0.00002);
        Assert.Equal(34.765344, ll[1], 0.00002);
    }

    // ----- Align

    [Fact]
    public void Scale_is_metres_over_the_marked_length_and_none_without_two_points_and_a_length()
    {
        // The marked length is 5, from (0, 0) to (3, 4), so 10 m gives 2; coincident points, a
        // zero length or a non-finite length give null.
        Assert.Equal(2, Align.Scale(P(0, 0), P(3, 4), 10));
        Assert.Null(Align.Scale(P(1, 1), P(1, 1), 10));
        Assert.All(new[] { 0, double.NaN, double.PositiveInfinity }, m => Assert.Null(Align.Scale(P(0, 0), P(3, 4), m)));
    }

    [Fact]
    public void North_turns_the_arrow_to_grid_north_within_half_a_turn()
    {
        Assert.Equal(0, Align.North(P(5, 10), P(5, 0), yDown: true)!.Value, 12);                  // up the picture
        Assert.Equal(Math.PI / 2, Align.North(P(0, 0), P(10, 0), yDown: true)!.Value, 12);        // east: a quarter turn left
        Assert.Equal(Math.PI, Align.North(P(0, 0), P(0, 10), yDown: true)!.Value, 12);            // down: +π, not -π
        // With y up, an arrow toward (-1, -1) needs a turn of -3π/4; coincident points give null.
        Assert.Equal(-3 * Math.PI / 4, Align.North(P(0, 0), P(-1, -1), yDown: false)!.Value, 12);
        Assert.Null(Align.North(P(2, 2), P(2, 2), yDown: true));
    }

    [Theory]
    [InlineData("178000, 665000", true)]
    [InlineData("178000 665000 12", false)]
    [InlineData("x, 665000", false)]
    [InlineData("1000, 2000", false)]
    public void ParseItm_reads_two_numbers_inside_israel(string text, bool ok)
    {
        // Three numbers, a non-number or a pair outside the grid's range are all refused; the
        // second value is y.
        var xy = Align.ParseItm(text);
        Assert.Equal(ok, xy != null);
        if (ok) Assert.Equal(665000, xy![1]);
    }

    // ----- ErrorReport.Scrub

    [Fact]
    public void Scrub_removes_paths_the_login_and_coordinates_and_keeps_a_cs_file_name()
    {
        var s = ErrorReport.Scrub(
            "Failed to open C:\\Users\\Dana\\Documents\\Tower\\plan.dwg at 178000.5, 665000 (dana); "
            + "see \\\\office\\share\\proj\\notes.pdf; C:\\Users\\bob\\x.txt; "
            + "at Elvabex.Core.Foo() in C:\\src\\Elvabex\\App.cs:line 12; scale 1:100, 12, 34",
            "C:\\Users\\dana", "dana");
        Assert.Equal("Failed to open <path>\\<file>.dwg at <xy> (<user>); "
            + "see <path>\\<file>.pdf; <path>\\<file>.txt; "
            + "at Elvabex.Core.Foo() in <path>\\App.cs:line 12; scale 1:100, 12, 34", s);
    }
}
