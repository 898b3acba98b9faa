/*
 * Runs the plug-in's project-data, info, coordinate-frame, aerial-map and insert-file jobs against
 * new drawings, with SiteFixture shared across the class. Call reaches the plug-in's internal
 * classes by reflection and rethrows the inner exception, so assertions see the real failure.
 * NewDrawing clears the queued Editor answers and can store an ITM_OFFSET. Draw, InfoDb, GeoMapDb
 * and the insert steps read that offset back through Placement.ReadOffset. Tests that prompt
 * enqueue their answers in Editor.Answers before calling the job.
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Tests;

/// <summary>Project data (pull, upload, output to MIND), then info, coordinate frame, aerial map and insert a
/// file: each job from where its window hands back, on the AutoCAD and site stand-ins (the windows are WPF, which
/// does not run here), and the rules those jobs rest on.</summary>
public class ProjectInfoTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// The plug-in assembly is reached through one of its public types.
    /// </summary>
    static readonly Assembly Plugin = typeof(Elvabex.Plugin.ProjectCommands).Assembly;
    /// <summary>
    /// With this offset, ITM (180020, 665030) is drawing (20, 30), which the info test relies on.
    /// </summary>
    static readonly double[] Off = { -180000, -665000 };        // drawing = ITM + offset

    // The plug-in's drawing classes are internal: called by name, with the arguments the commands give them.
    static object Call(string type, string method, params object[] args)
    {
        // The method is chosen by name and argument count. Each argument must be null, go to a
        // by-ref parameter, or fit the parameter type. Single throws if no overload, or more than
        // one, matches.
        var m = Plugin.GetType("Elvabex.Plugin." + type, true)!
            .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(x => x.Name == method)
            .Single(x => x.GetParameters().Length == args.Length && x.GetParameters()
                .Select((p, i) => args[i] == null || p.ParameterType.IsByRef || p.ParameterType.IsInstanceOfType(args[i])).All(b => b));
        // Invoke writes ref and out results back into the args array, which the Media and Align
        // calls read at index 2 afterwards.
        try { return m.Invoke(null, args)!; }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    /// <summary>
    /// Reads a public field by name from a result object of an internal type, casting to the type
    /// the test expects.
    /// </summary>
    static T Get<T>(object o, string name) => (T)o.GetType().GetField(name)!.GetValue(o)!;

    static Document NewDrawing(double[]? offset = null)
    {
        // The answer queue is static, so answers left over from an earlier test would otherwise
        // feed this test's prompts.
        Editor.Answers.Clear();
        var doc = AcadApp.DocumentManager.Add("");
        // The offset is written as two DXF reals under the ITM_OFFSET key, in the same form the
        // info test uses.
        if (offset != null)
            using (var tr = doc.Database.TransactionManager.StartTransaction())
                Call("Placement", "Write", tr, doc.Database, "ITM_OFFSET",
                    new[] { new TypedValue((int)DxfCode.Real, offset[0]), new TypedValue((int)DxfCode.Real, offset[1]) });
        return doc;
    }

    // What ProjectPull.Run does once ProjectWindow hands back what it pulled.
    static object Draw(Database db, Pulled p, double[] offset)
    {
        // Options is a nested type, so its fields are set by name. WriteOffset true is what lets
        // ReadOffset return Off after the import.
        var o = Activator.CreateInstance(Plugin.GetType("Elvabex.Plugin.DrawImport+Options", true)!)!;
        o.GetType().GetField("Offset")!.SetValue(o, offset);
        o.GetType().GetField("WriteOffset")!.SetValue(o, true);
        o.GetType().GetField("Palette")!.SetValue(o, Call("Placement", "ReadPalette", db));
        return Call("DrawImport", "Run", db, p.Answer, p.Catalog, o);
    }

    /// <summary>
    /// Opens model space read-only and returns every entity of type T, in the order model space
    /// yields them.
    /// </summary>
    static List<T> InModel<T>(Database db) where T : Entity
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
    }

    /// <summary>
    /// Each call makes a new temporary folder, so names may repeat between tests.
    /// </summary>
    static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);

    static ObjectId Add(Database db, Entity e)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        // Gives the entity the database's current defaults, such as layer, before it is appended;
        // the new ObjectId is returned.
        e.SetDatabaseDefaults(db);
        return ms.AppendEntity(e);
    }

    static Polyline Ring(params double[] xy)
    {
        var pl = new Polyline { Closed = true };
        // Coordinates are taken in x,y pairs as zero-bulge, zero-width vertices; an odd last value
        // is ignored because the pair count rounds down.
        for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
        return pl;
    }

    // ----- project data ---------------------------------------------------------------

    [Fact]
    public void Project_data_pull_draws_the_geometry_and_the_tables()
    {
        var db = NewDrawing().Database;
        // The site lists projects p1, p2 and g1; only the manifest items marked ready are pulled,
        // and the pull must come back without warnings.
        Assert.Equal(new[] { "p1", "p2", "g1" }, ProjectData.Projects(out var e)?.Select(p => p.Id));
        var items = ProjectData.Manifest("p1", out e)!.Items;
        Assert.Contains(items, i => (i.Key, i.Group, i.Ready) == ("rights", "tables", true));
        var ready = items.Where(i => i.Ready).Select(i => i.Key).ToList();
        var pulled = ProjectData.Pull("p1", ready, out e)!;
        Assert.Empty(pulled.Answer.Warnings);

        var drawn = Draw(db, pulled, Off);

        // The ready items of p1 draw 36 entities on 16 layers and one table of three rows on the
        // tables layer.
        Assert.Equal(36, Get<int>(drawn, "Count"));
        Assert.Equal(16, Get<HashSet<string>>(drawn, "Layers").Count);
        var table = Assert.Single(InModel<Table>(db));
        Assert.Equal((AcadNames.TablesLayer, "זכויות בנייה", 3), (table.Layer, table.Cells[0, 0].TextString, table.Rows.Count));
        // Right of the geometry, level with its top, in the drawing's units.
        Assert.Equal(pulled.Answer.Bbox[3] + Off[1], table.Position.Y, 6);
        Assert.Equal(Off, (double[])Call("Placement", "ReadOffset", db));
    }

    [Fact]
    public void Project_upload_sends_a_copy_of_the_open_drawing()
    {
        var doc = NewDrawing();
        Add(doc.Database, Ring(0, 0, 10, 0, 10, 10));
        // SaveCopy writes the open drawing to a file; the manifest must then list it by the
        // drawing's file name with the copy's byte size.
        var path = (string)Call("ProjectPull", "SaveCopy", doc);

        var f = ProjectData.Upload("p2", path, out var e);

        Assert.Null(e);
        Assert.Equal(Path.GetFileName(doc.Name), f!.Filename);
        Assert.Contains(ProjectData.Manifest("p2", out e)!.Files, x => x.Filename == f.Filename && x.Size == new FileInfo(path).Length);
        using var copy = new Database(false, true);
        // Reading the copy back shows the one polyline added before saving.
        copy.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
        Assert.Single(InModel<Polyline>(copy));
    }

    [Fact]
    public void Project_output_plots_the_view_and_the_site_numbers_it()
    {
        var doc = NewDrawing();
        var db = doc.Database;
        var view = (double[])Call("Placement", "ViewBox", doc.Editor);
        // The third slot is filled by Media through its by-ref parameter; the tuple gives the
        // media name and the pixel size for width 4000.
        var args = new object[] { db, 4000, null! };
        var media = ((string Media, int Width, int Height))Call("PlotPng", "Media", args);
        var png = Temp("out.png");

        // Window returns null when it has written the PNG of the view box.
        Assert.Null(Call("PlotPng", "Window", db, view, media.Media, png));
        var image = File.ReadAllBytes(png);
        var drawing = ProjectData.OutputDrawing(db.FingerprintGuid, doc.Name);
        // On success SaveOutput returns a nonzero number and leaves the error null.
        Assert.NotEqual(0, ProjectData.SaveOutput("p1", image, drawing, "Drawing", "Model", "מודל", out var e));
        Assert.Null(e);
    }

    [Fact]
    public void Uploads_and_outputs_over_80_MB_are_refused_before_sending()
    {
        // 80L << 20 is 83,886,080 bytes, which is still allowed; one byte more is refused, as is
        // an empty file. The extension check ignores case, so .DWG passes, while .txt is refused.
        Assert.Null(ProjectData.UploadRefusal("a.DWG", 80L << 20));
        Assert.Equal("הקובץ גדול מדי (עד 80 MB)", ProjectData.UploadRefusal("a.dwg", (80L << 20) + 1));
        Assert.Equal("הקובץ ריק", ProjectData.UploadRefusal("a.dwg", 0));
        Assert.StartsWith("סוג קובץ לא נתמך", ProjectData.UploadRefusal("a.txt", 10));
        // The buffer is one byte over the limit and starts with valid image bytes, so only its
        // size can cause the refusal: 0 is returned with the size message.
        var big = new byte[(80 << 20) + 1];
        Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJ").CopyTo(big, 0);
        Assert.Equal(0, ProjectData.SaveOutput("p1", big, "d", "d", "s", "s", out var e));
        Assert.Equal("התמונה גדולה מדי (עד 80 MB)", e);
    }

    [Fact]
    public void An_output_drawing_is_its_fingerprint_and_file_name()
    {
        // The id is 24 lowercase hex digits. It ignores case in both the fingerprint and the file
        // name, and ignores the folder, but changes when either the fingerprint or the name
        // changes.
        var id = ProjectData.OutputDrawing("{AB-CD}", "C:/work/Site.dwg");
        Assert.Matches("^[0-9a-f]{24}$", id);
        Assert.Equal(id, ProjectData.OutputDrawing("{ab-cd}", "/elsewhere/SITE.DWG"));
        Assert.NotEqual(id, ProjectData.OutputDrawing("{AB-CE}", "Site.dwg"));
        Assert.NotEqual(id, ProjectData.OutputDrawing("{AB-CD}", "Site2.dwg"));
    }

    [Fact]
    public void The_sites_refusal_comes_back_in_its_own_words()
    {
        // For an unknown project each call returns null or 0 and passes the site's own message
        // through as the error.
        var path = Temp("a.pdf");
        File.WriteAllText(path, "%PDF");
        Assert.Null(ProjectData.Upload("nowhere", path, out var e));
        Assert.Equal("הפרויקט לא נמצא.", e);
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        Assert.Equal(0, ProjectData.SaveOutput("nowhere", png, "d", "d", "s", "s", out e));
        Assert.Equal("הפרויקט לא נמצא.", e);
        Assert.Null(ProjectData.Manifest("nowhere", out e));
        Assert.Equal("הפרויקט לא נמצא.", e);
        Assert.Null(ProjectData.Pull("nowhere", new[] { "parcels" }, out e));
        Assert.Equal("הפרויקט לא נמצא.", e);
    }

    // ----- info, coordinate frame, aerial map, insert a file --------------------------

    [Fact]
    public void Info_reads_the_source_the_tags_the_attributes_and_the_coordinates()
    {
        var db = NewDrawing().Database;
        // Draws only the parcels with Off, then inserts one height block at (5, 5) with height
        // 12.5 at scale 1.0.
        Draw(db, ProjectData.Pull("p1", new[] { "parcels" }, out _)!, Off);
        var parcel = InModel<Polyline>(db).First(p => p.Layer == AcadNames.LayerName("חלקות"));
        Call("BlockDb", "InsertHeight", db, new List<(double[] At, double Height)> { (new double[] { 5, 5 }, 12.5) }, 1.0);
        var block = Assert.Single(InModel<BlockReference>(db));

        // A pick at (20, 30) minus Off gives ITM (180020, 665030), asserted below.
        var info = Call("InfoDb", "Read", db, parcel.ObjectId, new double[] { 20, 30 });
        var height = Call("InfoDb", "Read", db, block.ObjectId, new double[] { 5, 5 });

        Assert.Equal(("LWPOLYLINE", parcel.Layer), (Get<string>(info, "Kind"), Get<string>(info, "Layer")));
        // Source pairs the layer id with an empty second part for pulled data. Tags carry the
        // feature's id and properties, with the feature id starting with its gush.
        Assert.Equal(("parcels", ""), Get<(string, string)?>(info, "Source"));
        var tags = Get<EntityInfo>(info, "Tags");
        Assert.Equal("parcels", tags.LayerId);
        Assert.StartsWith("6216-", tags.FeatureId);
        Assert.Contains(tags.Props, kv => kv.Key == "gush" && kv.Value == "6216");
        Assert.Equal(new double[] { 180020, 665030 }, Get<double[]>(info, "Itm"));
        Assert.Equal(Wgs84.FromItm(new double[] { 180020, 665030 }), Get<double[]>(info, "Wgs"));
        // The height block is reported by name, with one HEIGHT attribute holding the text "12.5".
        Assert.Equal("ELVABEX-גובה מבנה", Get<string>(height, "Block"));
        Assert.Equal(new KeyValuePair<string, string>("HEIGHT", "12.5"),
            Assert.Single(Get<List<KeyValuePair<string, string>>>(height, "Attributes")));
    }

    [Fact]
    public void Info_takes_the_pick_as_itm_only_inside_israel()
    {
        var db = NewDrawing().Database;
        var id = Add(db, new Line(new Point3d(0, 0, 0), new Point3d(1, 1, 0)));
        // No offset: a pick on the grid is ITM as it is; elsewhere there are no coordinates.
        var onGrid = Call("InfoDb", "Read", db, id, new double[] { 180000, 665000 });
        Assert.Equal(new double[] { 180000, 665000 }, Get<double[]>(onGrid, "Itm"));
        Assert.NotNull(Get<double[]>(onGrid, "Wgs"));
        var off = Call("InfoDb", "Read", db, id, new double[] { 10, 10 });
        Assert.Null(Get<double[]>(off, "Itm"));
        // Not a layer or an entity of ours.
        Assert.Null(Get<(string, string)?>(off, "Source"));
        Assert.Null(Get<EntityInfo>(off, "Tags"));
        // A stored offset gives ITM wherever the pick is; WGS84 only inside Israel.
        using (var tr = db.TransactionManager.StartTransaction())
            Call("Placement", "Write", tr, db, "ITM_OFFSET", new[] { new TypedValue((int)DxfCode.Real, 0.0), new TypedValue((int)DxfCode.Real, 0.0) });
        // With a zero offset stored, (10, 10) becomes ITM (10, 10), but it lies outside Israel, so
        // Wgs stays null.
        var far = Call("InfoDb", "Read", db, id, new double[] { 10, 10 });
        Assert.Equal(new double[] { 10, 10 }, Get<double[]>(far, "Itm"));
        Assert.Null(Get<double[]>(far, "Wgs"));
    }

    [Fact]
    public void Coord_frame_is_drawn_around_a_picked_rectangle_on_its_layer_in_one_group()
    {
        var doc = NewDrawing();
        var db = doc.Database;
        // A 230 by 170 rectangle placed on the grid; its handle is the answer to PickBox's
        // selection prompt.
        var rect = Ring(180000, 665000, 180230, 665000, 180230, 665170, 180000, 665170);
        Add(db, rect);
        Editor.Answers.Enqueue(rect.Handle.ToString());

        // What CoordRun.Run does around its window, the window's answer being the suggested step.
        var box = (double[])Call("CoordRun", "PickBox", doc.Editor, db);
        // Width 230 and height 170 give a step of 50. Build draws with a zero offset, since the
        // rectangle is already in ITM.
        var (_, step) = CoordFrame.Choose(box[2] - box[0], box[3] - box[1]);
        var g = CoordFrame.Build(box, new double[2], new CoordStyle { Step = step });
        int n;
        using (var tr = db.TransactionManager.StartTransaction()) n = (int)Call("CoordRun", "Draw", tr, db, g);

        Assert.Equal(new double[] { 180000, 665000, 180230, 665170 }, box);
        Assert.Equal(50, step);
        // Draw's count is the sum of rectangles, ticks, crosses and labels, all on the coordinate
        // layer. 180050 is the first label past 180000, and the whole frame is one group.
        Assert.Equal(g.Rects.Count + g.Ticks.Count + g.Crosses.Count + g.Labels.Count, n);
        Assert.Equal(n, InModel<Entity>(db).Count(e => e.Layer == "ELVABEX-קואורדינטות"));
        Assert.Contains(InModel<DBText>(db), t => t.TextString == "180050");
        using var t = db.TransactionManager.StartOpenCloseTransaction();
        Assert.Single(((DBDictionary)t.GetObject(db.GroupDictionaryId, OpenMode.ForRead)).Cast<object>());
    }

    [Fact]
    public void Coord_frame_takes_two_corners_or_the_box_around_a_shape_that_is_no_rectangle()
    {
        var doc = NewDrawing();
        var db = doc.Database;
        // An empty answer skips the selection; the two corners may come in any order and are
        // sorted into min x, min y, max x, max y.
        Editor.Answers.Enqueue("");
        Editor.Answers.Enqueue("180100,665100");
        Editor.Answers.Enqueue("180000,665050");
        Assert.Equal(new double[] { 180000, 665050, 180100, 665100 }, (double[])Call("CoordRun", "PickBox", doc.Editor, db));

        var square = Ring(0, 0, 10, 0, 10, 10, 0, 10);
        var diamond = Ring(5, 0, 10, 5, 5, 10, 0, 5);
        var open = Ring(0, 0, 10, 0, 10, 10, 0, 10);
        open.Closed = false;
        var repeated = Ring(0, 0, 10, 0, 10, 10, 0, 10, 0, 0);
        repeated.Closed = false;
        var box = new double[] { 0, 0, 10, 10 };
        // A closed square matches its box, and so does an open ring whose last vertex repeats the
        // first. An open square does not, and a diamond with the same extents does not either.
        Assert.True((bool)Call("CoordRun", "IsBox", square, box));
        Assert.True((bool)Call("CoordRun", "IsBox", repeated, box));
        Assert.False((bool)Call("CoordRun", "IsBox", open, box));
        Assert.False((bool)Call("CoordRun", "IsBox", diamond, box));
        Add(db, diamond);
        Editor.Answers.Enqueue(diamond.Handle.ToString());
        // A diamond that is no box yields its bounding box, 0 to 10 on both axes.
        Assert.Equal(box, (double[])Call("CoordRun", "PickBox", doc.Editor, db));
    }

    [Fact]
    public void Aerial_map_sets_the_drawings_place_on_the_israeli_grid_and_turns_the_map_on()
    {
        var doc = NewDrawing(Off);
        var db = doc.Database;
        // What AerialMap.Run does once AerialWindow answers "aerial": the view's middle, placed by the offset.
        var view = (double[])Call("Placement", "ViewBox", doc.Editor);
        // The view's centre is the point handed to GeoMapDb.Set, together with the stored offset.
        var at = new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 };
        Assert.Null(Call("GeoMapDb", "Current", db));

        // Current is null before Set. Set returns null on success, and SetMode(1) returns true
        // once the map mode is switched.
        Assert.Null(Call("GeoMapDb", "Set", db, at, (double[])Call("Placement", "ReadOffset", db)));
        Assert.True((bool)Call("AerialMap", "SetMode", (short)1));

        // The design point is the drawing point; the reference point is that point minus Off, that
        // is, its ITM position.
        Assert.Equal("Israel.IsraeliGrid", Call("GeoMapDb", "Current", db));
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var geo = (GeoLocationData)tr.GetObject(db.GeoDataObject, OpenMode.ForRead);
        Assert.Equal(new Point3d(at[0], at[1], 0), geo.DesignPoint);
        Assert.Equal(new Point3d(at[0] - Off[0], at[1] - Off[1], 0), geo.ReferencePoint);
        Assert.Equal((short)1, AcadApp.GetSystemVariable("GEOMAPMODE"));
    }

    [Fact]
    public void Insert_file_puts_an_svg_in_as_a_block_then_scale_north_and_a_known_point()
    {
        var doc = NewDrawing(Off);
        var db = doc.Database;
        var path = Temp("גדר.svg");
        // A 100 by 50 SVG with a rect and a circle becomes a block of two entities, whose block
        // name and layer come from the file name.
        File.WriteAllText(path, "<svg xmlns='http://www.w3.org/2000/svg' width='100' height='50' viewBox='0 0 100 50'>"
            + "<rect width='100' height='50'/><circle cx='50' cy='25' r='10'/></svg>");
        Assert.Null(InsertFile.Refusal(path));
        Assert.Equal(InsertFile.Kind.Svg, InsertFile.KindOf(path));

        // What InsertRun.Vector does once OptionsWindow answers: the block at the picked point, then Align's prompts:
        // a 100-unit side that is 25 m, north along +x, no known point (that step's offset question is a message box).
        var layer = InsertFile.Layer(path);
        var id = (ObjectId)Call("InsertDb", "Svg", db, Svg.Parse(File.ReadAllText(path)), path, new double[2], layer);
        // The base points 0,0 and 100,0 span 100 units; the answer 25 makes the scale 0.25. North
        // from 0,0 to 1,0 gives a 90° rotation, and the empty answer skips the known point; the
        // summary comes back in args[2].
        foreach (var a in new[] { "0,0", "100,0", "25", "0,0", "1,0", "" }) Editor.Answers.Enqueue(a);
        var args = new object[] { doc, id, null! };
        Call("InsertRun", "Align", args);
        // The known point's step, with the drawing's offset.
        var to = Itm.FromItm(Align.ParseItm("180100,665200"), (double[])Call("Placement", "ReadOffset", db));
        Call("InsertDb", "Transform", db, id, Call("InsertDb", "Move", new double[2], to));

        Assert.Equal("קנה מידה ×0.25 · סיבוב 90°.", args[2]);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
        Assert.Equal(("ELVABEX-גדר", "גדר"), (br.Layer, br.Name));
        Assert.Equal(2, ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>().Count());
        var ext = br.GeometricExtents;
        // 100 by 50 scaled by 0.25 is 25 by 12.5, and after the 90° turn it is 12.5 wide and 25
        // tall, so x spans 100 to 112.5 and y spans 200 to 225.
        Assert.Equal(new double[] { 100, 200, 112.5, 225 },
            new[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y }.Select(v => Math.Round(v, 6)));
    }

    [Fact]
    public void Insert_file_places_a_raster_by_its_world_file_through_the_offset()
    {
        var db = NewDrawing(Off).Database;
        var path = Temp("תצלום.png");
        File.WriteAllBytes(path, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        // The world file gives 10-unit pixels with y going down and the centre of the top-left
        // pixel at 180005, 665095.
        File.WriteAllText(Path.ChangeExtension(path, "pgw"), "10\n0\n0\n-10\n180005\n665095\n");
        Assert.True(InsertFile.IsRaster(InsertFile.KindOf(path)));

        // What InsertRun.Raster does with a picture that carries its place (WPF reads its size there).
        var size = Pptx.PngSize(File.ReadAllBytes(path))!;
        var file = GeoRef.Read(path)!;
        // The image's middle pixel, mapped through the world file, must fall inside Israel before
        // the offset is applied.
        Assert.True(Itm.InIsrael(file.Transform.Apply(size[0] / 2.0, size[1] / 2.0)[0], file.Transform.Apply(size[0] / 2.0, size[1] / 2.0)[1]));
        // Shift adds the offset to the world-file transform, so the x of the frame origin is
        // 180005 less half a 10-unit pixel, 180000, plus Off[0], which gives 0.
        var frame = file.Transform.Shift(Off[0], Off[1]).Frame(size[0], size[1]);
        var id = (ObjectId)Call("RasterDb", "Attach", db, path, frame, InsertFile.SymbolName(path), true);

        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var img = (RasterImage)tr.GetObject(id, OpenMode.ForRead);
        Assert.Equal("ELVABEX-תצלום", img.Layer);
        Assert.Equal(new Point3d(0, 90, 0), img.Orientation.Origin);
        Assert.Equal((10.0, 10.0), (img.Orientation.Xaxis.X, img.Orientation.Yaxis.Y));
        Assert.Equal(path, ((RasterImageDef)tr.GetObject(img.ImageDefId, OpenMode.ForRead)).SourceFileName);
    }

    [Fact]
    public void Insert_file_kind_is_by_extension_whatever_its_case()
    {
        // The kind comes from the last extension, ignoring case, and null is Unsupported. The
        // Convert kind counts as raster, and only the Dwg case among those checked snaps.
        Assert.Equal(InsertFile.Kind.Raster, InsertFile.KindOf("a.JPG"));
        Assert.Equal(InsertFile.Kind.Pdf, InsertFile.KindOf("c:/x.y/a.pdf"));
        Assert.Equal(InsertFile.Kind.Unsupported, InsertFile.KindOf("a.pdf.txt"));
        Assert.Equal(InsertFile.Kind.Unsupported, InsertFile.KindOf(null!));
        Assert.True(InsertFile.IsRaster(InsertFile.Kind.Convert));
        Assert.False(InsertFile.IsRaster(InsertFile.Kind.Svg));
        Assert.True(InsertFile.Snaps(InsertFile.Kind.Dwg));
        Assert.False(InsertFile.Snaps(InsertFile.Kind.Convert));
    }

    [Fact]
    public void Insert_file_refuses_an_unsupported_or_missing_file_and_names_a_nameless_one_pictures()
    {
        var txt = Temp("a.txt");
        File.WriteAllText(txt, "x");
        // The refusal quotes the unsupported extension; a missing path and a null path get the
        // same not-found message.
        Assert.Equal("סוג הקובץ הזה לא נתמך (.txt).", InsertFile.Refusal(txt));
        Assert.Equal("הקובץ לא נמצא.", InsertFile.Refusal(Temp("missing.png")));
        Assert.Equal("הקובץ לא נמצא.", InsertFile.Refusal(null!));
        // A file name that is only a space before the extension falls back to a fixed default name
        // for both the layer and the symbol.
        Assert.Equal(("ELVABEX-תמונות", "תמונות"), (InsertFile.Layer("/x/ .png"), InsertFile.SymbolName("/x/ .png")));
    }

    [Fact]
    public void Svg_walks_the_viewbox_and_transforms_into_world_shapes_with_y_up()
    {
        // The viewBox of 100 by 50 drawn at 200 by 100 scales by 2, and y is flipped: line end
        // (10, 5) becomes (20, -10). The circle at (1, 1) goes through translate and scale(2) to
        // (12, 2), then through the viewBox to (24, -4), with radius 1 × 2 × 2 = 4.
        var s = Svg.Parse("<svg width='200' height='100' viewBox='0 0 100 50'><line x1='0' y1='0' x2='10' y2='5'/>"
            + "<g transform='translate(10,0) scale(2)'><circle cx='1' cy='1' r='1'/><ellipse cx='0' cy='0' rx='2' ry='1'/></g></svg>");
        Assert.Equal(new[] { new double[] { 0, 0 }, new double[] { 20, -10 } }, s[0].Points);
        Assert.Equal(new double[] { 24, -4, 4 }, s[1].Circle);
        Assert.True(s[2].Closed);
        // The ellipse becomes a closed 36-point ring. Its centre maps to (10, 0), rx to 4, then
        // ×2, so the first point is (28, 0).
        Assert.Equal(36, s[2].Points.Count);
        Assert.Equal(new double[] { 28, 0 }, s[2].Points[0]);
    }

    [Fact]
    public void Svg_paths_close_on_z_and_curves_become_segments()
    {
        var s = Svg.Parse("<svg><path d='M0 0 h10 v10 z m20 0 c0 10 10 10 10 0 L40 0'/></svg>");
        Assert.Equal(2, s.Count);
        Assert.True(s[0].Closed);
        // z closes the first subpath without repeating its start point. (10, 10) becomes (10, -10)
        // because y is flipped.
        Assert.Equal(new[] { new double[] { 0, 0 }, new double[] { 10, 0 }, new double[] { 10, -10 } }, s[0].Points);
        Assert.False(s[1].Closed);
        // After z the pen returns to (0, 0), so the relative m20 0 starts at (20, 0). The cubic is
        // flattened into segment points, and the L adds the last point (40, 0).
        Assert.Equal(18, s[1].Points.Count);
        Assert.Equal(new double[] { 20, 0 }, s[1].Points[0]);
        Assert.Equal(new double[] { 40, 0 }, s[1].Points[^1]);
    }

    [Fact]
    public void Svg_without_drawn_geometry_is_empty()
    {
        // Shapes inside defs, text, a shape with display none, a hidden group and a zero-width
        // rect each produce no shape.
        Assert.Empty(Svg.Parse("<svg><defs><rect width='5' height='5'/></defs><text>גדר</text>"
            + "<rect width='5' height='5' style='display: none'/><g visibility='hidden'><line x2='1'/></g><rect width='0' height='5'/></svg>"));
    }
}
