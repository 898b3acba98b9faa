/*
 * Tests the quick-sheet layout maker, the block and sheet libraries, and the SHP and PowerPoint
 * exports, driving the plug-in's internal classes through reflection. xUnit builds a new instance
 * for every test, so the constructor gives each test its own empty settings folder for the library
 * choices. Call picks a static method by name and argument count alone. New builds an internal
 * type, allowing a non-public constructor, and sets its fields by name. Sheet wraps SheetDb.Make
 * with a fixed project, and Paper, Layout, O and Atts read back a layout's paper-space objects and
 * a block's attributes for the asserts.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;
using Elvabex.Plugin;
using Xunit;

namespace Elvabex.Tests;

/// <summary>The quick sheet, the sheet and block libraries and the SHP / PowerPoint export on the
/// AutoCAD stand-in, and the rules they rest on (scale, legend, records and fields, slide order).</summary>
public class SheetTests
{
    static readonly Assembly Plugin = typeof(PluginApp).Assembly;

    public SheetTests() => Library.SettingsDir = Directory.CreateTempSubdirectory().FullName;

    static object Call(string type, string method, params object[] args)
    {
        // Overloads are told apart only by how many parameters they take. Two overloads of the
        // same arity would make Single throw.
        var m = Plugin.GetType("Elvabex.Plugin." + type)!.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Single(x => x.Name == method && x.GetParameters().Length == args.Length);
        // The inner exception is rethrown as is, so a test sees the plug-in's exception type
        // instead of TargetInvocationException.
        try { return m.Invoke(null, args)!; }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    /// <summary>
    /// Passing true lets Activator use a non-public constructor. Fields are set in the order given
    /// on that one instance, which is then returned.
    /// </summary>
    static object New(string type, params (string Field, object Value)[] fields) =>
        fields.Aggregate(Activator.CreateInstance(Plugin.GetType("Elvabex.Plugin." + type)!, true)!, (o, f) => { o.GetType().GetField(f.Field)!.SetValue(o, f.Value); return o; });

    static T Get<T>(object o, string field) => (T)o.GetType().GetField(field)!.GetValue(o)!;

    static Document Drawing() => Application.DocumentManager.Add("acad.dwt");

    /// <summary>Adds entities to model space, each on its layer (made when missing).</summary>
    static void Draw(Database db, params (string Layer, Entity E)[] items)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
        foreach (var (layer, e) in items)
        {
            // The layer record is added when missing. The entity's Layer is set only after that,
            // so it never names a layer the table lacks.
            if (!lt.Has(layer)) lt.Add(new LayerTableRecord { Name = layer });
            e.Layer = layer;
            ms.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }
        tr.Commit();
    }

    static Polyline Poly(bool closed, params double[] xy)
    {
        var p = new Polyline { Closed = closed };
        // The numbers are read as x, y pairs; an odd trailing number is dropped by the integer
        // division.
        for (int i = 0; i < xy.Length / 2; i++) p.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
        return p;
    }

    static List<DBObject> Paper(Database db, string layout) =>
        ((BlockTableRecord)O(Layout(db, layout).BlockTableRecordId)).Cast<ObjectId>().Select(O).ToList();

    /// <summary>
    /// Each object is opened for read through an open-close transaction, so the helpers can read
    /// objects with no transaction of their own.
    /// </summary>
    static DBObject O(ObjectId id) => id.Database.TransactionManager.StartOpenCloseTransaction().GetObject(id, OpenMode.ForRead);

    static Layout Layout(Database db, string name) =>
        (Layout)O(((DBDictionary)O(db.LayoutDictionaryId)).GetAt(name));

    /// <summary>
    /// Maps each attribute tag to its text. A block with two attributes of the same tag would make
    /// ToDictionary throw.
    /// </summary>
    static Dictionary<string, string> Atts(BlockReference br) =>
        br.AttributeCollection.Cast<ObjectId>().Select(i => (AttributeReference)O(i)).ToDictionary(a => a.Tag, a => a.TextString);

    static object Sheet(Database db, string title, string paper, bool landscape, int scale, double[] centre) =>
        Call("SheetDb", "Make", db, New("SheetRequest", ("Title", title), ("Paper", paper), ("Landscape", landscape), ("Scale", scale), ("Centre", centre), ("Project", "גבעה")));

    // ----- quick sheet ---------------------------------------------------------------------------

    [Fact]
    public void Quick_sheet_makes_a_layout_with_a_viewport_at_scale_frame_stamp_north_bar_and_legend()
    {
        var db = Drawing().Database;
        // A closed triangle goes on the parcels layer and an open line on the roads layer, both
        // program layers that the legend should list.
        Draw(db, ("ELVABEX-חלקות", Poly(true, 100, 100, 150, 100, 150, 150)), ("ELVABEX-דרכים", Poly(false, 90, 90, 200, 120)));

        var r = Sheet(db, "סצנה 1", "A3", true, 1000, new double[] { 120, 110 });

        Assert.Equal("ELVABEX-סצנה 1", Get<string>(r, "Layout"));
        Assert.Empty(Get<List<string>>(r, "Notes"));      // the page setup is complete: no viewport added by ELVABEX
        var lo = Layout(db, "ELVABEX-סצנה 1");
        // The layout plots through the PDF plotter on full-bleed A3 at 1:1, so paper units are
        // millimetres of the sheet.
        Assert.Equal(("DWG To PDF.pc3", "ISO_full_bleed_A3_(420.00_x_297.00_MM)", PlotRotation.Degrees000, StdScaleType.StdScale1To1),
            (lo.PlotConfigurationName, lo.CanonicalMediaName, lo.PlotRotation, lo.StdScaleType));
        var paper = Paper(db, "ELVABEX-סצנה 1");
        var vp = (Viewport)paper.Single(o => o.ObjectId == Get<ObjectId>(r, "Viewport"));
        // On a 420 × 297 sheet the frame runs from (10, 10) to (410, 287). The 400 mm wide
        // viewport is centred at x 210, and its 241 mm height centred at y 166.5 spans 46 to 287.
        // At 1:1000 the custom scale is 1000 / 1000 = 1, and the view is centred on the requested
        // point.
        Assert.Equal((new Point3d(210, 166.5, 0), 400.0, 241.0, 1.0, new Point2d(120, 110), true, true),
            (vp.CenterPoint, vp.Width, vp.Height, vp.CustomScale, vp.ViewCenter, vp.On, vp.Locked));
        Assert.Contains(paper.OfType<Polyline>(), p => p.Closed && p.GetPoint2dAt(0).Equals(new Point2d(10, 10)) && p.GetPoint2dAt(2).Equals(new Point2d(410, 287)));
        var blocks = paper.OfType<BlockReference>().ToDictionary(b => b.Name);
        // Order sorts the names, so the check does not depend on the order the blocks were placed
        // in.
        Assert.Equal(new[] { "ELVABEX-חותמת", "ELVABEX-חץ צפון", "ELVABEX-סרגל קנה מידה" }, blocks.Keys.Order());
        Assert.Equal(("גבעה", "סצנה 1", "1:1000"), (Atts(blocks["ELVABEX-חותמת"])["PROJECT"], Atts(blocks["ELVABEX-חותמת"])["SHEET"], Atts(blocks["ELVABEX-חותמת"])["SCALE"]));
        Assert.All(paper.OfType<Entity>().Where(e => e is not Viewport), e => Assert.Equal(Core.Sheet.SheetLayer, e.Layer));
        // The legend lists דרכים before חלקות, although they were drawn the other way round.
        Assert.Equal(new[] { "ELVABEX-דרכים", "ELVABEX-חלקות" }, Get<List<string>>(r, "Legend"));
        // The legend's title comes first, then each layer's name without the "ELVABEX-" prefix.
        Assert.Equal(new[] { "מקרא", "דרכים", "חלקות" }, paper.OfType<MText>().Select(m => m.Contents));

        // A second sheet of the same name gets a number instead of sharing the layout.
        Assert.Equal("ELVABEX-סצנה 1 2", Get<string>(Sheet(db, "סצנה 1", "A3", true, 1000, new double[] { 120, 110 }), "Layout"));
    }

    [Theory]
    [InlineData("A3", true, 250, 40, "5", "10 מ׳")]
    [InlineData("A4", false, 200, 25, "2.5", "5 מ׳")]
    public void Scale_sets_the_viewport_the_bar_and_the_stamp(string paper, bool landscape, int scale, double barMm, string mid, string end)
    {
        var db = Drawing().Database;
        var r = Sheet(db, "ק", paper, landscape, scale, new double[] { 0, 0 });
        var parts = Paper(db, Get<string>(r, "Layout"));
        var plan = Get<SheetPlan>(r, "Plan");

        var vp = (Viewport)O(Get<ObjectId>(r, "Viewport"));
        // The custom scale is 1000 divided by the scale: 1:250 gives 4 and 1:200 gives 5.
        Assert.Equal(1000.0 / scale, vp.CustomScale, 9);
        // For A3 landscape at 1:250 the 400 mm viewport covers 400 × 250 / 1000 = 100 m.
        Assert.Equal(vp.Width * scale / 1000, plan.ModelW, 9);   // the viewport's paper width covers ModelW metres
        var bar = parts.OfType<BlockReference>().Single(b => b.Name == "ELVABEX-סרגל קנה מידה");
        // The bar block's X scale is its length in paper millimetres. 40 mm at 1:250 is 10 m, and
        // 25 mm at 1:200 is 5 m; MID labels the halfway mark.
        Assert.Equal((barMm, mid, end), (bar.ScaleFactors.X, Atts(bar)["MID"], Atts(bar)["END"]));
        Assert.Equal(landscape ? PlotRotation.Degrees000 : PlotRotation.Degrees090, Layout(db, Get<string>(r, "Layout")).PlotRotation);

        // The scene window's list item back to its scale; nothing chosen keeps 1:500.
        Assert.Equal(scale, Call("SheetBar", "ScaleOf", "1:" + scale));
        // The null is wrapped in an array so that it is passed as the one argument rather than as
        // the whole params array.
        Assert.Equal(500, Call("SheetBar", "ScaleOf", new object[] { null! }));
    }

    [Fact]
    public void Legend_rows_are_the_programs_visible_layers_and_a_full_legend_says_how_many_more()
    {
        var db = Drawing().Database;
        var hatch = new Hatch();
        // Five plain program layers sit in view. Alongside them are a labels layer, a fill layer,
        // the attribution layer, a layer about to be turned off, one far outside the view and one
        // that is not the program's. Only א to ה count towards the legend.
        Draw(db,
            ("ELVABEX-א", Poly(false, 0, 0, 10, 10)), ("ELVABEX-ב", Poly(false, 0, 0, 10, 10)), ("ELVABEX-ג", hatch),
            ("ELVABEX-ד", Poly(false, 0, 0, 10, 10)), ("ELVABEX-ה", Poly(false, 0, 0, 10, 10)),
            ("ELVABEX-א - תוויות", new DBText { Position = new Point3d(1, 1, 0), TextString = "t", Height = 1 }),
            ("ELVABEX-ב - מילוי", Poly(true, 0, 0, 10, 0, 10, 10)),
            (AcadNames.AttributionLayer, new MText { Contents = "מקור", Location = new Point3d(2, 2, 0) }),
            ("ELVABEX-כבוי", Poly(false, 0, 0, 10, 10)),
            ("ELVABEX-רחוק", Poly(false, 5000, 5000, 5010, 5010)),
            ("קירות", Poly(false, 0, 0, 10, 10)));
        // The hatch gets its pattern and loop after it is added to the drawing. The loop repeats
        // its first point to close, with one zero bulge per vertex.
        hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
        hatch.AppendLoop(HatchLoopTypes.External | HatchLoopTypes.Polyline,
            new Point2dCollection(new[] { new Point2d(0, 0), new Point2d(5, 0), new Point2d(5, 5), new Point2d(0, 0) }), new DoubleCollection(new double[4]));
        using (var tr = db.TransactionManager.StartTransaction())
            ((LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))["ELVABEX-כבוי"], OpenMode.ForWrite)).IsOff = true;

        // A4 portrait at 1:500 has one legend column of four rows: three layers and the "more" line.
        var r = Sheet(db, "מקרא", "A4", false, 500, new double[] { 5, 5 });
        // Four rows fit, so three layers are listed and the fourth row says how many more there
        // are. 5 − 3 = 2 layers are cut.
        Assert.Equal(4, Get<SheetPlan>(r, "Plan").Capacity);
        Assert.Equal(new[] { "ELVABEX-א", "ELVABEX-ב", "ELVABEX-ג" }, Get<List<string>>(r, "Legend"));
        Assert.Equal(2, Get<int>(r, "LegendCut"));
        var paper = Paper(db, Get<string>(r, "Layout"));
        Assert.Equal(new[] { "מקרא", "א", "ב", "ג", "ועוד 2 שכבות" }, paper.OfType<MText>().Select(m => m.Contents));
        // ב's fill layer and ג's own hatch give a solid swatch; א gets a dash.
        Assert.Equal(2, paper.OfType<Hatch>().Count(h => h.PatternName == "SOLID"));

        var bare = Drawing().Database;
        // A drawing with no layers still gets a legend box, with no rows and a line saying there
        // are no layers in the window.
        var empty = Sheet(bare, "ריק", "A3", true, 500, new double[] { 0, 0 });
        Assert.Empty(Get<List<string>>(empty, "Legend"));
        Assert.Contains(Paper(bare, Get<string>(empty, "Layout")).OfType<MText>(), m => m.Contents == "אין שכבות בחלון");
    }

    // ----- libraries -----------------------------------------------------------------------------

    /// <summary>The library folder as the program finds it, its samples made anew: the stand-in reads
    /// back only drawings saved by this process.</summary>
    static string Folder(string kind)
    {
        // Clearing the chosen folder makes the program fall back to the installed folder, which is
        // deleted so its samples are written again.
        Library.Choose(kind, null);
        var installed = Library.Installed(kind, Path.GetDirectoryName(Plugin.Location)!);
        if (Directory.Exists(installed)) Directory.Delete(installed, true);
        var args = new object[] { kind, false };
        // Folder's second parameter is filled through the args array, so args[1] is read back
        // after the call. It must come back true, with the installed path returned.
        var folder = (string)Plugin.GetType("Elvabex.Plugin.LibraryDb")!.GetMethod("Folder")!.Invoke(null, args)!;
        Assert.Equal((installed, true), (folder, (bool)args[1]));
        return folder;
    }

    [Fact]
    public void Block_library_places_a_sample_block_with_its_answers_and_saves_a_block_out()
    {
        var doc = Drawing();
        var files = Library.Scan(Folder("blocks"), Library.BlockFiles)!;
        Assert.Equal(new[] { "חותמת", "חץ צפון", "סימון מפלס", "תגית מגרש" }, files.Select(f => f.Name));
        var stamp = files[0];

        // Prompt answers in the order Insert asks: insertion point, scale, rotation in degrees,
        // then PROJECT, SHEET, SCALE and DATE. The empty strings leave SHEET and DATE blank.
        foreach (var a in new[] { "10,20", "2", "90", "רמות", "", "1:250", "" }) Editor.Answers.Enqueue(a);
        Call("LibraryBar", "Insert", doc, New("LibBlock", ("File", stamp.Path), ("Name", stamp.Name), ("Category", "")));

        // Every queued answer was consumed, so Insert asked exactly seven questions.
        Assert.Empty(Editor.Answers);
        var br = (BlockReference)O(((BlockTableRecord)O(doc.Database.CurrentSpaceId)).Cast<ObjectId>().Single());
        // The 90 degree answer becomes π/2 radians; both sides are rounded to 9 places so float
        // noise does not fail the check.
        Assert.Equal(("חותמת", new Point3d(10, 20, 0), 2.0, Math.Round(Math.PI / 2, 9)), (br.Name, br.Position, br.ScaleFactors.X, Math.Round(br.Rotation, 9)));
        Assert.Equal(new Dictionary<string, string> { ["PROJECT"] = "רמות", ["SHEET"] = "", ["SCALE"] = "1:250", ["DATE"] = "" }, Atts(br));

        // Saved out, the block is a drawing of its own that another drawing defines it from.
        var path = Library.SaveTarget(Directory.CreateTempSubdirectory().FullName, "", "חדש", "חותמת שלי", ".dwg")!;
        Call("LibraryDb", "SaveBlock", doc.Database, "חותמת", path);
        var other = new Database(true, true);
        // Defining from the saved file gives the block the new name "חותמת שלי". All four
        // attributes of the stamp survive the round trip.
        var id = (ObjectId)Call("LibraryDb", "Define", other, New("LibBlock", ("File", path), ("Name", "חותמת שלי"), ("Category", "חדש")));
        Assert.Equal("חותמת שלי", ((BlockTableRecord)O(id)).Name);
        Assert.Equal(4, ((System.Collections.ICollection)Call("LibraryDb", "Attributes", other, id)).Count);
    }

    [Fact]
    public void Define_takes_a_named_block_of_a_file_and_keeps_one_the_drawing_has()
    {
        var file = new Database(true, true);
        using (var tr = file.TransactionManager.StartTransaction())
        {
            var bt = (BlockTable)tr.GetObject(file.BlockTableId, OpenMode.ForWrite);
            var b = new BlockTableRecord { Name = "ספסל" };
            bt.Add(b);
            // The file's block "ספסל" holds a single closed triangle, and the file is saved to
            // disk before being read.
            b.AppendEntity(Poly(true, 0, 0, 2, 0, 2, 1));
        }
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ריהוט.dwg");
        file.SaveAs(path, DwgVersion.Newest);

        var db = new Database(true, true);
        // Block names which block of the file to take, while Name is the name it gets in the
        // drawing.
        var lb = New("LibBlock", ("File", path), ("Name", "ספסל"), ("Block", "ספסל"), ("Category", "ריהוט"));
        var id = (ObjectId)Call("LibraryDb", "Define", db, lb);
        Assert.Equal(("ספסל", 1), (((BlockTableRecord)O(id)).Name, ((BlockTableRecord)O(id)).Cast<ObjectId>().Count()));
        File.Delete(path);   // a block already defined is not read again
        // The second Define returns the same id even though the file is gone.
        Assert.Equal(id, Call("LibraryDb", "Define", db, lb));
    }

    [Fact]
    public void Sheet_library_imports_the_sample_sheet_twice_and_saves_a_layout_as_a_template()
    {
        var doc = Drawing();
        var sample = Assert.Single(Library.Scan(Folder("sheets"), Library.SheetFiles)!);
        Assert.Equal("A3 לרוחב.dwt", Path.GetFileName(sample.Path));

        var pick = New("LibLayout", ("File", sample.Path), ("FileName", "A3 לרוחב.dwt"), ("Category", ""), ("Layout", "A3 לרוחב"));
        var pair = typeof(ValueTuple<,>).MakeGenericType(pick.GetType(), typeof(string));   // (LibLayout, the name typed)
        // The same layout is picked twice under the same typed name, so the second copy must get a
        // " 2" suffix.
        var chosen = List(pair, Activator.CreateInstance(pair, pick, "A3 לרוחב")!, Activator.CreateInstance(pair, pick, "A3 לרוחב")!);
        Call("LibraryBar", "Import", doc, chosen);

        // The imports follow the drawing's own Layout1, in the order chosen.
        Assert.Equal(new[] { "Layout1", "A3 לרוחב", "A3 לרוחב 2" }, (List<string>)Call("LibraryDb", "PaperLayouts", doc.Database));
        Assert.Equal("A3 לרוחב 2", LayoutManager.Current.CurrentLayout);
        var paper = Paper(doc.Database, "A3 לרוחב 2");
        Assert.Equal(3, paper.OfType<BlockReference>().Count());   // stamp, north arrow, scale bar: a template has no legend
        // The template's viewport is 400 mm wide at custom scale 2, which is 1:500.
        Assert.Contains(paper.OfType<Viewport>(), v => v.CustomScale == 2 && v.Width == 400);
        Assert.Equal("ISO_full_bleed_A3_(420.00_x_297.00_MM)", Layout(doc.Database, "A3 לרוחב 2").CanonicalMediaName);

        var dwt = Path.Combine(Directory.CreateTempSubdirectory().FullName, "שלי.dwt");
        Assert.Equal(dwt, Call("LibraryDb", "SaveLayout", doc.Database, "A3 לרוחב 2", dwt));
        // An empty database with no default objects, so everything in it comes from the saved
        // file.
        var saved = new Database(false, true);
        saved.ReadDwgFile(dwt, FileOpenMode.OpenForReadAndAllShare, true, "");
        // The saved template holds only Model and the one layout, not Layout1 or the other import.
        Assert.Equal(new[] { "Model", "A3 לרוחב 2" }, (List<string>)Call("LibraryDb", "LayoutNames", saved));
    }

    static System.Collections.IList List(Type type, params object[] items)
    {
        // Builds a List<T> of the runtime type, so a method called by reflection receives the list
        // type it declares.
        var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type))!;
        foreach (var i in items) list.Add(i);
        return list;
    }

    // ----- export --------------------------------------------------------------------------------

    static readonly double[] Offset = { -180000, -660000 };   // drawing = ITM + offset

    [Fact]
    public void Export_writes_one_shapefile_set_per_layer_and_kind_in_itm()
    {
        var db = Drawing().Database;
        var parcel = Poly(true, 100, 100, 150, 100, 150, 150, 100, 150);
        // XData under the "ELVABEX" application holds five strings. Of these, only p7 and the
        // GUSH=6216 pair reach the table, as ID and GUSH.
        parcel.XData = new ResultBuffer(new TypedValue(1001, "ELVABEX"), new TypedValue(1000, "parcels"), new TypedValue(1000, "p7"),
            new TypedValue(1000, "imp1"), new TypedValue(1000, "GUSH=6216"), new TypedValue(1000, "note"));
        // The roads layer gets a polyline, a line, a point and a circle. The labels layer and the
        // non-program walls layer are added so the test can check that neither is offered.
        Draw(db, ("ELVABEX-חלקות", parcel), ("ELVABEX-דרכים", Poly(false, 0, 0, 10, 5)),
            ("ELVABEX-דרכים", new Line(new Point3d(1, 1, 0), new Point3d(2, 3, 0))), ("ELVABEX-דרכים", new DBPoint(new Point3d(5, 5, 0))),
            ("ELVABEX-דרכים", new Circle(new Point3d(5, 5, 0), Vector3d.ZAxis, 2)),
            ("ELVABEX-חלקות - תוויות", new DBText { TextString = "7", Position = new Point3d(120, 120, 0), Height = 1 }),
            ("קירות", Poly(false, 0, 0, 1, 1)));
        // Places the level element at (30, 40) with scale 1 and rotation 0.
        Call("ElementsDb", "Insert", db, db.CurrentSpaceId, Elements.Find("level"), new[] { 30.0, 40.0 }, 1.0, 0.0, null!);   // on its layer, ELVABEX-סימון מפלס

        // Roads counts 3 of its 4 entities, and the labels and walls layers are not listed.
        Assert.Equal(new[] { ("ELVABEX-דרכים", 3), ("ELVABEX-חלקות", 1), ("ELVABEX-סימון מפלס", 1) },
            ((System.Collections.IEnumerable)Call("ShpDb", "Layers", db)).Cast<(string, int)>());
        var dir = Directory.CreateTempSubdirectory().FullName;
        var r = Call("ShpDb", "Export", db, new HashSet<string> { "ELVABEX-חלקות", "ELVABEX-דרכים", "ELVABEX-סימון מפלס" }, dir, Offset);

        Assert.Equal(1, Get<int>(r, "Skipped"));   // the circle
        var files = ((System.Collections.IEnumerable)Get<object>(r, "Files")).Cast<object>()
            .Select(f => (Get<string>(f, "Name"), Get<ShpKind>(f, "Kind"), Get<int>(f, "Count"))).ToList();
        // File names drop the "ELVABEX-" prefix, turn spaces into underscores and add the geometry
        // kind. The roads polyline and line share one lines file.
        Assert.Equal(new[] { ("דרכים_points", ShpKind.Point, 1), ("דרכים_lines", ShpKind.Line, 2), ("חלקות_polygons", ShpKind.Polygon, 1), ("סימון_מפלס_points", ShpKind.Point, 1) }, files);
        foreach (var f in files) foreach (var ext in Shp.Extensions) Assert.True(File.Exists(Path.Combine(dir, f.Item1 + ext)));

        // ITM = drawing − offset, so the point at (5, 5) becomes (180005, 660005), and the level
        // mark at (30, 40) becomes (180030, 660040).
        Assert.Equal(new[] { 180005.0, 660005.0 }, ShpPoint(Path.Combine(dir, "דרכים_points.shp")));
        Assert.Equal(new[] { 180030.0, 660040.0 }, ShpPoint(Path.Combine(dir, "סימון_מפלס_points.shp")));
        var parcels = Dbf(Path.Combine(dir, "חלקות_polygons.dbf"));
        Assert.Equal(new[] { "LAYER", "ID", "GUSH" }, parcels.Fields);
        Assert.Equal(new[] { "חלקות", "p7", "6216" }, parcels.Rows.Single());
        var level = Dbf(Path.Combine(dir, "סימון_מפלס_points.dbf"));
        Assert.Equal(new[] { "LAYER", "BLOCK", "LEVEL" }, level.Fields);
        // The BLOCK field holds the level element's block name, which is the same as its layer.
        Assert.Equal("ELVABEX-סימון מפלס", level.Rows.Single()[1]);
    }

    static double[] ShpPoint(string shp)
    {
        var b = File.ReadAllBytes(shp);
        // The shape type sits at byte 32 of the file header, and 1 means point. Only the first
        // record's coordinates are returned.
        Assert.Equal(1, BitConverter.ToInt32(b, 32));
        return new[] { BitConverter.ToDouble(b, 112), BitConverter.ToDouble(b, 120) };   // header 100, record header 8, type 4
    }

    static (List<string> Fields, List<string[]> Rows) Dbf(string path)
    {
        var b = File.ReadAllBytes(path);
        // dBASE header: record count at byte 4, header length at byte 8 and record length at byte
        // 10.
        int count = BitConverter.ToInt32(b, 4), head = BitConverter.ToInt16(b, 8), size = BitConverter.ToInt16(b, 10);
        var fields = new List<(string, int)>();
        // Field descriptors are 32 bytes each, from byte 32 up to the 0x0D terminator. Each holds
        // an 11-byte name and the field's length at byte 16.
        for (int at = 32; b[at] != 0x0D; at += 32) fields.Add((Encoding.ASCII.GetString(b, at, 11).TrimEnd('\0'), b[at + 16]));
        var rows = new List<string[]>();
        // Each record starts with a one-byte deletion flag, hence head + 1. The values are decoded
        // as UTF-8 with trailing padding trimmed.
        for (int i = 0, at = head + 1; i < count; i++, at = head + 1 + i * size)
            rows.Add(fields.Select(f => { var s = Encoding.UTF8.GetString(b, at, f.Item2).TrimEnd(); at += f.Item2; return s; }).ToArray());
        return (fields.Select(f => f.Item1).ToList(), rows);
    }

    static System.Collections.IList Picks(params (string Title, string Layout, double[] Window)[] picks) =>
        List(Plugin.GetType("Elvabex.Plugin.PptPick")!, picks.Select(p => New("PptPick", ("Title", p.Title), ("Layout", p.Layout), ("Window", p.Window))).ToArray());

    [Fact]
    public void PowerPoint_has_one_slide_per_pick_in_the_order_picked()
    {
        var doc = Drawing();
        var db = doc.Database;
        Draw(db, (AcadNames.AttributionLayer, new MText { Contents = "מפות", Location = new Point3d(0, 0, 0) }));
        // Sheet ב is made before sheet א, so the tab order differs from alphabetical order.
        Sheet(db, "ב", "A3", true, 500, new double[] { 0, 0 });
        Sheet(db, "א", "A3", true, 500, new double[] { 0, 0 });
        var scenes = (List<string>)Call("PptxDb", "Layouts", db);
        Assert.Equal(new[] { "ELVABEX-ב", "ELVABEX-א" }, scenes);   // tab order, the program's sheets only

        // As the deck builds them: the current view, then each scene by its legend name; one that is gone fails alone.
        var picks = Picks(("התצוגה הנוכחית", null!, new double[] { 0, 0, 200, 100 }), (Core.Sheet.LegendName(scenes[0]), scenes[0], null!),
            ("נמחק", "ELVABEX-נמחק", null!), (Core.Sheet.LegendName(scenes[1]), scenes[1], null!));
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "deck.pptx");
        var r = Call("PptxDb", "Export", db, picks, "גבעה", path);

        Assert.Equal(3, Get<int>(r, "Slides"));
        Assert.StartsWith("נמחק: ", Assert.Single(Get<List<string>>(r, "Errors")));
        // After the export the current layout is back to Model.
        Assert.Equal("Model", LayoutManager.Current.CurrentLayout);
        using var zip = ZipFile.OpenRead(path);
        string Slide(int i) => new StreamReader(zip.GetEntry($"ppt/slides/slide{i}.xml")!.Open()).ReadToEnd();
        Assert.Contains(">התצוגה הנוכחית<", Slide(1));
        Assert.Contains(">ב<", Slide(2));
        Assert.Contains(">א<", Slide(3));
        Assert.Null(zip.GetEntry("ppt/slides/slide4.xml"));
        // The first slide carries the attribution layer's text after "מקורות: ".
        Assert.Contains("מקורות: מפות", Slide(1));
        using var png = new MemoryStream();
        zip.GetEntry("ppt/media/image1.png")!.Open().CopyTo(png);
        Assert.Equal(new[] { 2048, 1536 }, Pptx.PngSize(png.ToArray()));   // the PNG device's largest page under 4000 wide

        // No slide at all writes no file.
        var none = Path.Combine(Path.GetDirectoryName(path)!, "none.pptx");
        // The only pick is a layout that does not exist, so no slide is made.
        Assert.Equal(0, Get<int>(Call("PptxDb", "Export", db, Picks(("נמחק", "ELVABEX-נמחק", null!)), "", none), "Slides"));
        Assert.False(File.Exists(none));
    }
}
