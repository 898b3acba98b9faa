/*
 * Runs the plugin's import and drawing code without its picker window and checks the drawing it
 * produces. The plugin's non-public helpers are reached through reflection by type and method
 * name. Most tests open a new document on a chosen view, and Decide works out the placement and
 * offset from it. They then build an ExtractRequest from the catalog's default-ticked layers,
 * fetch an Answer from SiteData and pass it to Draw. Finally they read model space back through
 * Entities, Summary and LayerOf. The last tests feed the hand-built Small catalog and SmallAnswer
 * to check layer styles, legends, recolouring and ElementsDb.Layer.
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;
using Elvabex.Plugin;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Tests;

/// <summary>The import commands (ELVABEX_PARCELS … _CONTOURS) without their picker window: the placement
/// ImportBar.Run decides, the request PickerWindow.Import builds, the site stand-in's answer and the drawing
/// DrawImport.Run makes of it; and the drawing code under them (DrawImport, Placement, ElementsDb.Layer).</summary>
public class ImportTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// The plugin assembly, reached through PluginApp; Call and Draw find its types by full name
    /// here, so a renamed type fails at GetType with a null.
    /// </summary>
    static readonly Assembly Plugin = typeof(PluginApp).Assembly;
    /// <summary>
    /// View box as minX, minY, maxX, maxY: a 400 by 400 square centred on 180100, 665080. An empty
    /// drawing on this view gets the ViewCentre placement with offset 0,0.
    /// </summary>
    static readonly double[] View = { 179900, 664880, 180300, 665280 };

    /// <summary>
    /// Finds one static method, public or not, of Elvabex.Plugin.&lt;type&gt; by name and argument
    /// count. Single throws if two overloads share that count, so the tests rely on each called
    /// method's arity being unique.
    /// </summary>
    static object Call(string type, string method, params object[] args)
    {
        var m = Plugin.GetType("Elvabex.Plugin." + type)!.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Single(x => x.Name == method && x.GetParameters().Length == args.Length);
        // Invoke wraps whatever the method throws in a TargetInvocationException; rethrowing the
        // inner one lets assertions and failures see the plugin's own exception type and message.
        try { return m.Invoke(null, args)!; }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    /// <summary>
    /// Reads a public instance field by name from an object whose type the tests cannot name, such
    /// as the result of DrawImport.Run with its Count, ImportId and Layers.
    /// </summary>
    static T F<T>(object o, string field) => (T)o.GetType().GetField(field)!.GetValue(o)!;

    /// <summary>A new drawing whose view shows the box.</summary>
    static Document Drawing(double[] view)
    {
        // A new document from the acad.dwt template, so every test starts with its own empty model
        // space.
        var doc = Application.DocumentManager.Add("acad.dwt");
        // Centre and size come from the box: for View the centre is (180100, 665080) and both
        // width and height are 400.
        doc.Editor.SetCurrentView(new ViewTableRecord
        {
            CenterPoint = new Point2d((view[0] + view[2]) / 2, (view[1] + view[3]) / 2), Width = view[2] - view[0], Height = view[3] - view[1],
        });
        return doc;
    }

    /// <summary>ImportBar.Run's placement: the stored offset, the drawing's emptiness and the view centre.</summary>
    static (Itm.Placement Where, double[] Offer) Decide(Document doc)
    {
        // ReadOffset gives null when the drawing holds no offset, which becomes the "has offset"
        // argument to Itm.Decide below.
        var offset = (double[])Call("Placement", "ReadOffset", doc.Database);
        var view = (double[])Call("Placement", "ViewBox", doc.Editor);
        // Itm.Decide weighs three things: a stored offset, an empty drawing, and the view centre
        // taken as the midpoint of ViewBox.
        var where = Itm.Decide(offset != null, (bool)Call("Placement", "Empty", doc.Database), new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 });
        // The offset offered to the import: the stored one for Stored, 0,0 for ViewCentre, and
        // null for the other placements, where the user or the picker chooses the place.
        return (where, where == Itm.Placement.Stored ? offset : where == Itm.Placement.ViewCentre ? new double[2] : null);
    }

    /// <summary>DrawImport.Run with the options ImportBar.Run passes.</summary>
    static object Draw(Document doc, Answer a, Catalog cat, double[] offset, bool writeOffset, string palette = "aci",
        bool fill = true, bool recolour = false, bool bar = true)
    {
        // Options is a nested type of DrawImport, made by its parameterless constructor and filled
        // field by field. Each name below must match a public field, or GetField returns null and
        // the call throws.
        var o = Activator.CreateInstance(Plugin.GetType("Elvabex.Plugin.DrawImport+Options")!)!;
        // The defaults mirror ImportBar.Run: palette "aci", fill on, no recolouring, bar on.
        foreach (var (k, v) in new (string, object)[] { ("Offset", offset), ("WriteOffset", writeOffset), ("Recolour", recolour), ("Palette", palette), ("Fill", fill), ("Bar", bar) })
            o.GetType().GetField(k)!.SetValue(o, v);
        return Call("DrawImport", "Run", doc.Database, a, cat, o);
    }

    /// <summary>The default-ticked layers of a source, as the picker's layer list starts.</summary>
    static ExtractRequest Request(Catalog cat, string source, int interval = 0)
    {
        var s = cat.Find(source);
        // The interval is sent only when the source lists intervals. Otherwise IntervalM is 0 and
        // the interval argument is ignored.
        return new ExtractRequest { Layers = s.Layers.Where(l => l.Default).Select(l => l.Id).ToList(), IntervalM = s.Intervals.Count > 0 ? interval : 0 };
    }

    /// <summary>One import of the source over the view area, in an empty drawing (offset 0,0, written).</summary>
    static (Document Doc, Answer Answer, object Drawn) ImportView(string source, int interval = 0, bool fill = true)
    {
        // Asserts ViewCentre because the new drawing is empty and View lies on the grid, so the
        // offer is 0,0.
        var doc = Drawing(View);
        var (where, offer) = Decide(doc);
        Assert.Equal(Itm.Placement.ViewCentre, where);
        var cat = SiteData.Layers(out var e)!;
        var req = Request(cat, source, interval);
        // The view box is turned into site coordinates with the offered offset; with 0,0 it is
        // View itself.
        req.Bbox = Itm.BoxToItm((double[])Call("Placement", "ViewBox", doc.Editor), offer);
        // SideCheck returns null when the box's side is within the layer's MaxSide; a message here
        // would mean the picker refuses the import.
        foreach (var id in req.Layers) Assert.Null(Itm.SideCheck(req.Bbox, cat.Layer(id).MaxSide, cat.Layer(id).Name));
        var a = SiteData.Extract(req, out e, 75)!;
        Assert.Null(e);
        // WriteOffset is true only for ViewCentre, as ImportBar.Run does, so the 0,0 offset is
        // stored in the drawing.
        return (doc, a, Draw(doc, a, cat, offer, where == Itm.Placement.ViewCentre, fill: fill));
    }

    /// <summary>
    /// A default ObjectId is null, so leaving out space reads model space; a legend's
    /// BlockTableRecord can be passed to read the rows inside its block.
    /// </summary>
    static List<Entity> Entities(Database db, ObjectId space = default)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(space.IsNull ? SymbolUtilityServices.GetBlockModelSpaceId(db) : space, OpenMode.ForRead);
        return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
    }

    /// <summary>
    /// Groups entities by type and layer and sorts the keys ordinally. For example, three parcel
    /// outlines read "Polyline@ELVABEX-חלקות:3". The string does not depend on the order of
    /// drawing, so one assertion covers the whole drawing.
    /// </summary>
    static string Summary(Database db) => string.Join(" ", Entities(db).GroupBy(e => e.GetType().Name + "@" + e.Layer)
        .Select(g => g.Key + ":" + g.Count()).OrderBy(s => s, StringComparer.Ordinal));

    static LayerTableRecord LayerOf(Database db, string name)
    {
        using var tr = db.TransactionManager.StartTransaction();
        return (LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[name], OpenMode.ForRead);
    }

    // ----- the five imports -------------------------------------------------------------------

    [Fact]
    public void Parcels_by_gush_and_helka_in_a_drawing_off_the_grid()
    {
        // Something already drawn near 0,0 and no offset: the user is asked, and a typed parcel is imported at its
        // real coordinates (offset 0,0, written), the view going to it.
        var doc = Drawing(new double[] { -50, -50, 50, 50 });
        // One line from 0,0 to 10,10 makes the drawing non-empty. With no stored offset and a view
        // off the grid, Decide then gives Ask and no offer.
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
            var line = new Line(new Point3d(0, 0, 0), new Point3d(10, 10, 0));
            ms.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            tr.Commit();
        }
        var (where, offer) = Decide(doc);
        Assert.Equal((Itm.Placement.Ask, null), (where, offer));

        // "6216/47" is split into gush 6216 and helka 47, which Locate turns into the parcel's
        // box.
        var place = Itm.ParsePlace("6216/47");
        var found = SiteData.Locate(place.Gush, place.Helka, out var e)!;
        var cat = SiteData.Layers(out e)!;
        var req = Request(cat, "parcels");
        req.Bbox = found.Bbox;
        var a = SiteData.Extract(req, out e, 75)!;
        // Offset 0,0 with WriteOffset true: the parcel keeps its real coordinates and that choice
        // is stored.
        var drawn = Draw(doc, a, cat, new double[2], true);
        // The view goes to the answer's box when it has one, else to the located parcel's box.
        var zoom = a.Bbox ?? found.Bbox;
        Call("Placement", "Zoom", doc, zoom);

        Assert.Equal(new[] { "45", "47", "48" }, a.Layers[0].Features.Select(f => f.Label));   // 46 meets it at a corner only
        // Seven drawn entities: three parcel outlines, three labels and one legend insert. The
        // line drawn before the import is not counted.
        Assert.Equal(7, F<int>(drawn, "Count"));
        Assert.Equal("BlockReference@ELVABEX-מקרא:1 Line@0:1 MText@ELVABEX-חלקות - תוויות:3 Polyline@ELVABEX-חלקות:3", Summary(doc.Database));
        Assert.Equal(new double[] { 0, 0 }, (double[])Call("Placement", "ReadOffset", doc.Database));
        var v = doc.Editor.GetCurrentView();
        Assert.Equal(((zoom[0] + zoom[2]) / 2, (zoom[1] + zoom[3]) / 2), (v.CenterPoint.X, v.CenterPoint.Y));
        // Each entity is tagged: the layer, the feature, the import, its properties.
        var tag = Entities(doc.Database).OfType<Polyline>().First().GetXDataForApplication("ELVABEX")!.AsArray().Select(t => t.Value).ToList();
        // The xdata runs: application name, source id, feature id, the import's id, then one
        // "key=value" string per property.
        Assert.Equal(new object[] { "ELVABEX", "parcels", "6216-45", F<string>(drawn, "ImportId"), "gush=6216", "helka=45", "area_m2=2000" }, tag);
    }

    [Fact]
    public void Plans_at_a_point_import_the_ticked_plans()
    {
        var doc = Drawing(View);
        var (where, offer) = Decide(doc);
        var list = SiteData.Plans(new double[] { 180050, 665050 }, 0, 0, true, out var e)!;
        var cat = SiteData.Layers(out e)!;
        var req = Request(cat, "plans");
        req.PlanNumbers = list.Plans.Where(p => !p.EdgeOnly && !p.Huge).Select(p => p.Number).ToList();   // the boxes ticked by default
        // Only one plan is neither edge-only nor huge, so only it is ticked and imported.
        Assert.Equal(new[] { "502-0123456" }, req.PlanNumbers);
        var a = SiteData.Extract(req, out e, 75)!;
        Draw(doc, a, cat, offer, true);
        Assert.Equal("BlockReference@ELVABEX-מקרא:1 Hatch@ELVABEX-ייעודי קרקע:2 MText@ELVABEX-גבול תוכנית - תוויות:1 "
            + "MText@ELVABEX-ייעודי קרקע - תוויות:2 Polyline@ELVABEX-גבול תוכנית:1 Polyline@ELVABEX-ייעודי קרקע:2", Summary(doc.Database));
        // A zone keeps its own colour, in true colour whatever the palette.
        var zone = Entities(doc.Database).OfType<Hatch>().First();
        // The hatch takes the zone's colour as RGB even though Draw is given the "aci" palette.
        Assert.Equal(("SOLID", 0xFF, 0xD9, 0x66), (zone.PatternName, zone.Color.Red, zone.Color.Green, zone.Color.Blue));
    }

    [Fact]
    public void Buildings_fill_on_their_own_translucent_layer_unless_unticked()
    {
        var (doc, a, drawn) = ImportView("buildings");
        // Four buildings give four outlines on the buildings layer, plus four hatches on the
        // separate fill layer.
        Assert.Equal(4, a.Count);
        Assert.Equal("BlockReference@ELVABEX-מקרא:1 Hatch@ELVABEX-מבנים - מילוי:4 Polyline@ELVABEX-מבנים:4", Summary(doc.Database));
        // The fill layer's transparency is the value AcadNames.Alpha gives for 60.
        Assert.Equal(AcadNames.Alpha(60), LayerOf(doc.Database, "ELVABEX-מבנים - מילוי").Transparency.Alpha);

        (doc, _, _) = ImportView("buildings", fill: false);
        Assert.Equal("BlockReference@ELVABEX-מקרא:1 Polyline@ELVABEX-מבנים:4", Summary(doc.Database));
    }

    [Fact]
    public void Roads_in_a_picked_polyline_keep_their_width()
    {
        // Placement.PickPolyline takes the picker's Window (WPF): its closed polyline's vertices are given here.
        var doc = Drawing(View);
        var (_, offer) = Decide(doc);
        // A 100 by 100 square from 180150, 664950 to 180250, 665050, inside View.
        var picked = new List<double[]> { new double[] { 180150, 664950 }, new double[] { 180250, 664950 }, new double[] { 180250, 665050 }, new double[] { 180150, 665050 } };
        var cat = SiteData.Layers(out var e)!;
        var req = Request(cat, "roads");
        // Each vertex is turned into site coordinates with the offer, which is 0,0 here, so the
        // polygon is sent as picked.
        req.Polygon = picked.Select(p => Itm.ToItm(p, offer)).ToList();
        var a = SiteData.Extract(req, out e, 75)!;
        Draw(doc, a, cat, offer, true);

        var roads = Entities(doc.Database).OfType<Polyline>().Where(p => p.Layer == "ELVABEX-צירי דרכים").ToList();
        // Road widths 12 and 10 are carried into the polylines' ConstantWidth.
        Assert.Equal(new[] { 12.0, 10.0 }, roads.Select(r => r.ConstantWidth));
        Assert.Equal(new[] { "הרצל", "אחד העם" }, Entities(doc.Database).OfType<MText>().Where(t => t.Layer.EndsWith("תוויות")).Select(t => t.Text));
    }

    [Fact]
    public void Contours_at_the_chosen_interval_and_as_colours()
    {
        // An interval of 5 yields the contours at 20 and 25, all on the contour layer.
        var (doc, a, _) = ImportView("contours", interval: 5);
        var lines = Entities(doc.Database).OfType<Polyline>().ToList();
        Assert.Equal(new[] { 20.0, 25.0 }, lines.Select(l => l.Elevation));
        Assert.All(lines, l => Assert.Equal("ELVABEX-קווי גובה", l.Layer));

        // "Colours by height": the topo analysis over the same area, drawn by AnalysisRun.Draw.
        doc = Drawing(View);
        var (where, offer) = Decide(doc);
        var res = Analysis.Run(new AnalysisRequest { Kind = "topo", Theme = "light", Bbox = Itm.BoxToItm(View, offer) }, out var e)!;
        // The Draw result is a tuple of notes and a failure count. Passing true for a ViewCentre
        // placement stores the 0,0 offset, as checked at the end.
        var (notes, failed) = ((List<string>, int))Call("AnalysisRun", "Draw", doc, res, offer, where == Itm.Placement.ViewCentre, "aci", false);
        Assert.Equal("קווי גובה צבעוניים: 12 אובייקטים ב-2 שכבות. קווי גובה 20–25 מ׳.", notes[0]);
        var colours = Entities(doc.Database).OfType<Polyline>().OrderBy(l => l.Elevation).Select(l => (l.Color.Red, l.Color.Green, l.Color.Blue)).ToList();
        Assert.Equal(((byte)0x2E, (byte)0x7D, (byte)0x32), colours[0]);     // low is green
        Assert.Equal(((byte)0x8D, (byte)0x4E, (byte)0x1A), colours[^1]);    // high is brown
        Assert.Equal(new double[] { 0, 0 }, (double[])Call("Placement", "ReadOffset", doc.Database));
    }

    // ----- the placement rules and the error paths ---------------------------------------------

    [Fact]
    public void Placement_follows_the_stored_offset_the_drawing_and_the_view()
    {
        var doc = Drawing(View);
        var (where, offer) = Decide(doc);
        // An empty drawing on View has its centre on the grid, so the offer is 0,0. The same empty
        // drawing on a box around 0,0 gets SiteOrigin and no offer.
        Assert.Equal((Itm.Placement.ViewCentre, 0.0, 0.0), (where, offer[0], offer[1]));       // empty, its view on the grid: 0,0
        Assert.Equal((Itm.Placement.SiteOrigin, null), Decide(Drawing(new double[] { -50, -50, 50, 50 })));   // empty off it: the picker's place
        // Even an empty answer with an empty catalog stores the offset when WriteOffset is true,
        // so the next Decide finds 7,8 and keeps it.
        Draw(doc, new Answer(), new Catalog(), new double[] { 7, 8 }, true);
        (where, offer) = Decide(doc);
        Assert.Equal((Itm.Placement.Stored, 7.0, 8.0), (where, offer[0], offer[1]));           // a stored offset is kept

        // A single-line answer drawn with WriteOffset false leaves the drawing non-empty but
        // without an offset; because its view is on the grid, Decide still gives ViewCentre.
        var line = new Answer { Layers = { new AnswerLayer { Id = "parcels", Features = { new Feature { Id = "l", Path = new() { new double[] { 180000, 665000 }, new double[] { 180010, 665010 } } } } } } };
        var cat = SiteData.Layers(out _)!;
        var onGrid = Drawing(View);
        Draw(onGrid, line, cat, new double[2], false);
        Assert.Equal(Itm.Placement.ViewCentre, Decide(onGrid).Where);                  // drawn, unanchored, its view on the grid (off it: Ask, the parcels test)

        Assert.True((bool)Call("Placement", "InModel"));
        // TILEMODE 0 with CVPORT 1 makes paper space current, where InModel is false. The finally
        // restores model space so later tests are not affected.
        AcApp.SystemVariables["TILEMODE"] = (short)0;
        AcApp.SystemVariables["CVPORT"] = (short)1;
        try { Assert.False((bool)Call("Placement", "InModel")); }                      // paper space: refused
        finally { AcApp.SystemVariables["TILEMODE"] = (short)1; AcApp.SystemVariables["CVPORT"] = (short)2; }
    }

    [Fact]
    public void A_refused_extract_or_analysis_shows_the_sites_text()
    {
        var cat = SiteData.Layers(out _)!;
        var req = Request(cat, "plans");
        req.PlanNumbers = new() { "999-0000000" };
        // A refused extract returns null and puts the site's message in e.
        Assert.Null(SiteData.Extract(req, out var e, 75));
        Assert.Equal("התוכניות שנבחרו לא נמצאו.", e);
        // Analysis.Run refuses the same way, with null and the message, for a box with no
        // contours.
        Assert.Null(Analysis.Run(new AnalysisRequest { Kind = "topo", Bbox = new double[] { 200000, 600000, 200100, 600100 } }, out e));
        Assert.Equal("אין קווי גובה באזור הזה.", e);
    }

    [Fact]
    public void An_empty_answer_draws_nothing_but_keeps_the_offset()
    {
        // A view with no buildings: the extract succeeds with zero features and no error.
        var doc = Drawing(new double[] { 200000, 600000, 200100, 600100 });
        var (where, offer) = Decide(doc);
        var cat = SiteData.Layers(out _)!;
        var req = Request(cat, "buildings");
        req.Bbox = Itm.BoxToItm((double[])Call("Placement", "ViewBox", doc.Editor), offer);
        var a = SiteData.Extract(req, out var e, 75)!;
        Assert.Equal((0, null), (a.Count, e));
        // Nothing is drawn, not even a legend, but the ViewCentre offset 0,0 is still written.
        var drawn = Draw(doc, a, cat, offer, where == Itm.Placement.ViewCentre);
        Assert.Equal(0, F<int>(drawn, "Count"));
        Assert.Empty(Entities(doc.Database));
        Assert.Equal(new double[] { 0, 0 }, (double[])Call("Placement", "ReadOffset", doc.Database));
    }

    // ----- the drawing code ----------------------------------------------------------

    static Catalog Small() => new()
    {
        Sources =
        {
            new Source
            {
                // One sublayer per geometry kind, each with different light and dark colours, so
                // the palette and recolour tests can tell which style was applied.
                Id = "s", Layers =
                {
                    new SubLayer { Id = "zones", Name = "אזורים", Geom = "polygon",
                        Light = new Style { Stroke = "#FF0000", LwMm = 0.5, Fill = "#00FF00", Transparency = 60 },
                        Dark = new Style { Stroke = "#FFFF00", LwMm = 0.5, Fill = "#0000FF", Transparency = 60 } },
                    new SubLayer { Id = "paths", Name = "שבילים", Geom = "line",
                        Light = new Style { Stroke = "#0000FF", LwMm = 0.13, WidthM = 2 }, Dark = new Style { Stroke = "#00FFFF", LwMm = 0.13 } },
                    new SubLayer { Id = "dots", Name = "נקודות", Geom = "point",
                        Light = new Style { Stroke = "#000000", Glyph = "dot" }, Dark = new Style { Stroke = "#FFFFFF", Glyph = "dot" } },
                },
            },
        },
    };

    /// <summary>
    /// z1 is a labelled square with a property. z2 is a triangle with its own fill colour and one
    /// stripe. p1 is a line carrying an "elev" property, and d1 is a single point.
    /// </summary>
    static Answer SmallAnswer() => new()
    {
        Bbox = new double[] { 0, 0, 100, 100 }, TextHeight = 2,
        Layers =
        {
            new AnswerLayer { Id = "zones", Features =
            {
                new Feature { Id = "z1", Rings = new() { new() { new double[] { 0, 0 }, new double[] { 50, 0 }, new double[] { 50, 50 }, new double[] { 0, 50 } } },
                    Label = "אזור", LabelPt = new double[] { 25, 25 }, Props = { new("use", "מגורים") } },
                new Feature { Id = "z2", Rings = new() { new() { new double[] { 50, 50 }, new double[] { 100, 50 }, new double[] { 100, 100 } } },
                    FillColor = "#123456", Stripes = { "#FFFFFF" } },
            } },
            new AnswerLayer { Id = "paths", Features = { new Feature { Id = "p1", Path = new() { new double[] { 0, 90 }, new double[] { 100, 90 } }, Props = { new("elev", "12.5") } } } },
            new AnswerLayer { Id = "dots", Features = { new Feature { Id = "d1", Point = new double[] { 10, 80 } } } },
        },
    };

    [Fact]
    public void DrawImport_draws_layers_lines_fills_texts_and_the_legend()
    {
        var doc = Drawing(View);
        // Offset 1000,2000 moves every point: the path's start 0,90 lands at 1000,2090 and the
        // label point 25,25 at 1025,2025.
        var drawn = Draw(doc, SmallAnswer(), Small(), new double[] { 1000, 2000 }, true, palette: "light");
        var db = doc.Database;
        // z1 is filled from the layer style on the fill layer. z2's own fill and stripe are the
        // two hatches on the stroke layer, and the dot becomes a block insert.
        Assert.Equal("BlockReference@ELVABEX-מקרא:1 BlockReference@ELVABEX-נקודות:1 Hatch@ELVABEX-אזורים - מילוי:1 Hatch@ELVABEX-אזורים:2 "
            + "MText@ELVABEX-אזורים - תוויות:1 Polyline@ELVABEX-אזורים:2 Polyline@ELVABEX-שבילים:1", Summary(db));
        Assert.Equal(new[] { "ELVABEX-אזורים", "ELVABEX-אזורים - מילוי", "ELVABEX-אזורים - תוויות", "ELVABEX-שבילים", "ELVABEX-נקודות", "ELVABEX-מקרא" },
            F<HashSet<string>>(drawn, "Layers"));

        var zones = LayerOf(db, "ELVABEX-אזורים");
        // The light palette gives the stroke layer red, a 0.5 mm lineweight and the description
        // "ELVABEX:zones"; the fill layer's description adds ":fill".
        Assert.Equal((255, 0, 0, (LineWeight)AcadNames.Lineweight(0.5), "ELVABEX:zones"), (zones.Color.Red, zones.Color.Green, zones.Color.Blue, zones.LineWeight, zones.Description));
        Assert.Equal((AcadNames.Alpha(60), "ELVABEX:zones:fill"), (LayerOf(db, "ELVABEX-אזורים - מילוי").Transparency.Alpha, LayerOf(db, "ELVABEX-אזורים - מילוי").Description));
        // The feature's own fill and its stripes, in its own colours.
        Assert.Equal(new[] { "SOLID#123456", "ANSI31#FFFFFF" }, Entities(db).OfType<Hatch>().Where(h => h.Layer == "ELVABEX-אזורים")
            .Select(h => $"{h.PatternName}#{h.Color.Red:X2}{h.Color.Green:X2}{h.Color.Blue:X2}"));

        var path = Entities(db).OfType<Polyline>().Single(p => p.Layer == "ELVABEX-שבילים");
        // The width of 2 comes from the light style's WidthM, and the elevation of 12.5 from the
        // feature's "elev" property.
        Assert.Equal((2.0, 12.5, 1000.0, 2090.0), (path.ConstantWidth, path.Elevation, path.GetPoint3dAt(0).X, path.GetPoint3dAt(0).Y));
        var label = Entities(db).OfType<MText>().Single();
        // The text height comes from the answer's TextHeight of 2, not from the catalog.
        Assert.Equal(("אזור", 1025.0, 2025.0, 2.0), (label.Text, label.Location.X, label.Location.Y, label.TextHeight));

        // The legend: one insert right of the plan; its block lists every layer and the rows are kept.
        var legend = Entities(db).OfType<BlockReference>().Single(b => b.Layer == "ELVABEX-מקרא");
        Assert.Equal(new[] { "מקרא", "אזורים", "שבילים", "נקודות", "מקור: SITE — מאגרי מידע פתוחים" },
            Entities(db, legend.BlockTableRecord).OfType<MText>().Select(t => t.Text));
        // The answer box's top right, 100,100, moved by the offset is 1100,2100. The legend sits
        // to the right of that corner, level with its top.
        Assert.True(legend.Position.X > 1100 && legend.Position.Y == 2100);

        // A second import adds its rows to the same legend.
        var (_, parcels, _) = ImportView("parcels");
        Draw(doc, parcels, SiteData.Layers(out _)!, new double[] { 1000, 2000 }, false, palette: "light");
        // There is still one legend insert, and its block now also lists the parcels row.
        legend = Assert.Single(Entities(db).OfType<BlockReference>(), b => b.Layer == "ELVABEX-מקרא");
        Assert.Contains("חלקות", Entities(db, legend.BlockTableRecord).OfType<MText>().Select(t => t.Text));
    }

    [Fact]
    public void A_new_palette_recolours_the_layers_an_earlier_import_made()
    {
        var doc = Drawing(View);
        Draw(doc, SmallAnswer(), Small(), new double[2], true, palette: "aci");
        Assert.Equal(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, LayerOf(doc.Database, "ELVABEX-אזורים").Color.ColorMethod);
        // An empty answer with recolour on and the dark palette restyles the layers the first
        // import made. The stroke becomes #FFFF00 and the fill #0000FF, both in true colour, and
        // "dark" is stored as the drawing's palette.
        Draw(doc, new Answer(), Small(), new double[2], false, palette: "dark", recolour: true);
        var stroke = LayerOf(doc.Database, "ELVABEX-אזורים").Color;
        var fill = LayerOf(doc.Database, "ELVABEX-אזורים - מילוי").Color;
        Assert.Equal((255, 255, 0), (stroke.Red, stroke.Green, stroke.Blue));
        Assert.Equal((0, 0, 255), (fill.Red, fill.Green, fill.Blue));
        Assert.Equal("dark", (string)Call("Placement", "ReadPalette", doc.Database));
    }

    [Fact]
    public void ElementsDb_layer_is_made_once_in_the_drawings_palette()
    {
        var db = Drawing(View).Database;
        using var tr = db.TransactionManager.StartTransaction();
        // Before any palette is stored, the layer gets the ACI index nearest to the colour, with
        // the description "ELVABEX".
        var id = (ObjectId)Call("ElementsDb", "Layer", tr, db, "ELVABEX-עצים", "#5FAB4E");
        var lr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
        Assert.Equal(("ELVABEX", AcadNames.NearestAci(0x5F, 0xAB, 0x4E)), (lr.Description, lr.Color.ColorIndex));
        Assert.Equal(id, (ObjectId)Call("ElementsDb", "Layer", tr, db, "ELVABEX-עצים", "#000000"));   // found, left as it was
        // A null colour gives ACI 7.
        Assert.Equal(7, ((LayerTableRecord)tr.GetObject((ObjectId)Call("ElementsDb", "Layer", tr, db, "ELVABEX-בלי צבע", null!), OpenMode.ForRead)).Color.ColorIndex);

        // Once "light" is stored under PALETTE, a new layer keeps the exact RGB instead of the
        // nearest ACI.
        Call("Placement", "Write", tr, db, "PALETTE", new[] { new TypedValue((int)DxfCode.ExtendedDataAsciiString, "light") });
        var rgb = ((LayerTableRecord)tr.GetObject((ObjectId)Call("ElementsDb", "Layer", tr, db, "ELVABEX-שיחים", "#5FAB4E"), OpenMode.ForRead)).Color;
        Assert.Equal((0x5F, 0xAB, 0x4E), (rgb.Red, rgb.Green, rgb.Blue));
    }
}
