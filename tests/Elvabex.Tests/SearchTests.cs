/*
 * Exercises search, plan cards, ממ״ג packs, analysis, building heights and the statistics map by
 * calling the public Core APIs directly and reaching the plug-in's internal classes through
 * reflection. Call resolves a static method from the runtime types of its arguments and rethrows
 * whatever that method threw. Get reads a public field of a returned object. Draw builds
 * DrawImport's options the way a runner does, and Drawn tallies what ended up in model space so a
 * test can compare the drawing with its expectations. xUnit shares one SiteFixture instance across
 * all the tests of the class through IClassFixture.
 */
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Elvabex.Core;
using Elvabex.Plugin;
using Xunit;

namespace Elvabex.Tests;

/// <summary>Search, plan cards, analysis and the statistics map: each job's non-window part against
/// the site stand-in and the AutoCAD stand-in, drawn as its runner draws it (the windows need WPF).</summary>
public class SearchTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// Picture bytes that go into the ממ״ג pack as photo.png and are later attached to the drawing
    /// as a raster image.
    /// </summary>
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    // ----- the plug-in's internal classes, by reflection --------------------------------------

    static readonly Assembly Plugin = typeof(PluginApp).Assembly;

    /// <summary>
    /// The method is looked up by name and by the runtime type of each argument, so a null argument
    /// cannot be passed here: its GetType call would throw before any lookup.
    /// </summary>
    static object? Call(string type, string method, params object[] args)
    {
        var m = Plugin.GetType("Elvabex.Plugin." + type)!.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
            args.Select(a => a.GetType()).ToArray())!;
        // Invoke wraps anything the target throws in a TargetInvocationException. Capturing the
        // inner exception rethrows it with its own stack trace, so a failing test reports the
        // plug-in's exception. The bare throw after it is never reached; it only lets the catch
        // block end without returning a value.
        try { return m.Invoke(null, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); throw; }
    }

    /// <summary>
    /// Reads a public instance field by name and casts it. A misspelt field name fails with a
    /// NullReferenceException rather than a clear message.
    /// </summary>
    static T Get<T>(object o, string field) => (T)o.GetType().GetField(field)!.GetValue(o)!;

    /// <summary>DrawImport.Run with the options the runners pass.</summary>
    static object Draw(Database db, Answer a, Catalog cat, bool writeOffset)
    {
        // Options is a nested type, so its reflection name joins the outer and inner names with
        // '+'. It is created with its default constructor, and its two fields are then set by
        // name.
        var o = Activator.CreateInstance(Plugin.GetType("Elvabex.Plugin.DrawImport+Options")!)!;
        o.GetType().GetField("WriteOffset")!.SetValue(o, writeOffset);
        o.GetType().GetField("Palette")!.SetValue(o, "aci");
        return Call("DrawImport", "Run", db, a, cat, o)!;
    }

    /// <summary>What model space holds: the entity kinds by layer.</summary>
    static Dictionary<string, int> Drawn(Database db)
    {
        // The transaction is only read from and is disposed without a commit. Keys join the
        // entity's type name and its layer, so two polylines on layer X count as "Polyline@X" → 2.
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        return space.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
            .GroupBy(e => e.GetType().Name + "@" + e.Layer).ToDictionary(g => g.Key, g => g.Count());
    }

    // ----- the jobs ----------------------------------------------------------------------------

    [Fact]
    public void Search_finds_the_hits_and_each_kind_wears_its_glyph()
    {
        // Find returns null and fills e when it fails, so a null e together with a non-null answer
        // is the success case.
        var a = Search.Find("ים", null, out var e)!;
        Assert.Null(e);
        Assert.Equal(new[] { "plan:תמא 38", "source:parcels", "source:buildings", "source:roads", "stats:pop_density", "stats:median_age" },
            a.Hits.Select(h => h.Kind + ":" + h.Id));
        // The first hit, the plan, keeps its https link untouched.
        Assert.Equal("https://site.example/plans/tama38", a.Hits[0].Url);
        Assert.All(a.Hits.Where(h => h.Kind == "source"), h => Assert.Equal((h.Id, null), h.Split()));   // a whole source, no layer preset
        // The glyph rule of the result list (a source's, a category's and a layer's glyph need the ribbon's bars).
        string Icon(string kind) => (string)Call("SearchBar", "IconOf", new SearchHit { Kind = kind, Id = "x", Title = "t" })!;
        // IconOf maps each kind to a glyph key: plan and plan_info share "plans", and project and
        // project_item share "project". Only the kind differs between the hits passed in.
        Assert.Equal(new[] { "plans", "plans", "cat-analysis", "project", "project", "site" },
            new[] { "plan", "plan_info", "stats", "project", "project_item", "block" }.Select(Icon));
    }

    [Fact]
    public void Plan_card_extract_and_pack_are_drawn()
    {
        const string number = "502-0654321";
        // The card comes back non-null and is drawable at once, in contrast to the plan_info card
        // below, which draws nothing.
        var card = PlanCards.Card(number, out var e)!;
        Assert.True(PlanCards.DrawAtOnce(card));
        // 110 × 110 m is 12,100 m², and at 1,000 m² to the dunam the area row reads 12.1.
        Assert.Equal("12.1 דונם", PlanCards.Rows(card).Single(r => r.Item1 == "שטח").Item2);   // the card's rows: 110 × 110 m
        Assert.Equal("https://site.example/plans/502-0654321/takanon.pdf", PlanCards.Docs(number, out e)!.Takanon);

        // The plan's layers of the catalog, extracted by the plan's number (PlanCardWindow.Import).
        var cat = SiteData.Layers(out e)!;
        // Every layer id of the "plans" category goes into the request, so the plan's number is
        // the only filter on the extract.
        var layers = cat.Find("plans").Layers.Select(l => l.Id).ToList();
        // With ApprovedOnly off, the extract is not limited to approved plans; the plan numbers
        // list holds just this card's number.
        var mirror = SiteData.Extract(new ExtractRequest { Layers = layers, PlanNumbers = [card.Number], ApprovedOnly = false }, out e, 75)!;
        Assert.Null(e);

        // A ממ״ג pack: one polygon shapefile and a placed picture, served from loopback.
        var folder = Path.Combine(Path.GetTempPath(), "search-tests-mamag");
        // A folder left over from an earlier run is removed first, so the pack holds only the two
        // files written below.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        // A 40 m square in ITM coordinates with four corners and no repeated closing point. After
        // ToAnswer the ring has five points, one more than written.
        var ring = new List<double[]> { new double[] { 180200, 665200 }, new double[] { 180240, 665200 }, new double[] { 180240, 665240 }, new double[] { 180200, 665240 } };
        Shp.Write(folder, "מגרשים", ShpKind.Polygon, new List<ShpFeature> { new() { Parts = { ring }, Props = { new("NUM", "1") } } });
        File.WriteAllBytes(Path.Combine(folder, "photo.png"), Png);
        // A world file for the picture. Its lines give pixel width 10, no rotation, pixel height
        // -10 (rows run downward), and the upper-left pixel at 180205, 665235.
        File.WriteAllText(Path.Combine(folder, "photo.pgw"), "10\n0\n0\n-10\n180205\n665235\n");
        var zip = folder + ".zip";
        // ZipFile.CreateFromDirectory throws when the archive already exists. File.Delete does not
        // throw when the file is missing, so this is needed on every run.
        File.Delete(zip);
        ZipFile.CreateFromDirectory(folder, zip);
        var pack = SiteFixture.Serve(File.ReadAllBytes(zip), site => Mamag.Load(site + "/pack", out e))!;
        Assert.Equal((1, 1), (pack.Layers.Count, pack.Images.Count));
        // Turns the loaded shapefile layers into an Answer and a matching Catalog that Draw can
        // use, like the site's own answers.
        var (mamag, mamagCat) = Mamag.ToAnswer(pack.Layers);
        var lot = Assert.Single(Assert.Single(mamag.Layers).Features);
        // The layer's catalog name gains a "ממ״ג " prefix, the NUM attribute survives as written,
        // and the ring holds five points.
        Assert.Equal(("ממ״ג מגרשים", "1", 5), (mamagCat.Layer(mamag.Layers[0].Id).Name, lot.Props.Single(kv => kv.Key == "NUM").Value, lot.Rings[0].Count));
        // Bbox is min x, min y, max x, max y of the ring's corners: 180200, 665200, 180240,
        // 665240.
        Assert.Equal(new double[] { 180200, 665200, 180240, 665240 }, mamag.Bbox);

        // PlanCardRun.Draw: an empty drawing takes offset 0,0, written by the first draw; the picture after.
        var doc = Application.DocumentManager.Add("acad.dwt");
        var db = doc.Database;
        // Only the first draw writes the offset. The pack is then drawn with WriteOffset off, so
        // it lands under the offset the extract stored.
        var first = Draw(db, mirror, cat, writeOffset: true);
        var second = Draw(db, mamag, mamagCat, writeOffset: false);
        var im = pack.Images[0];
        // The picture is saved under a path AiImage builds from the drawing's name, the "ממג-"
        // file stem, the current time and the picture's own extension. Its folder is created
        // before writing.
        var png = AiImage.ImagePath(doc.Name, "ממג-" + Shp.SafeFile(im.File), DateTime.Now, im.Extension);
        Directory.CreateDirectory(Path.GetDirectoryName(png)!);
        File.WriteAllBytes(png, im.Bytes);
        // The first frame point is converted from ITM with a zero offset, and the other two frame
        // values are passed through unchanged. The picture goes onto the "ממ״ג תמונות" layer.
        Call("RasterDb", "Attach", db, png, new[] { Itm.FromItm(im.Frame[0], new double[2]), im.Frame[1], im.Frame[2] },
            "ממ״ג תמונות", true);

        Assert.Equal((6, 5), (Get<int>(first, "Count"), Get<HashSet<string>>(first, "Layers").Count));   // outlines, a fill, labels, sources
        Assert.Equal(1, Get<int>(second, "Count"));
        // The drawing was empty, so the offset the first draw wrote reads back as 0,0.
        Assert.Equal(new double[] { 0, 0 }, (double[])Call("Placement", "ReadOffset", db)!);
        var drawn = Drawn(db);
        // A prefix match is used, so any Polyline layer whose name begins with the pack's layer
        // name satisfies the check.
        Assert.Contains(drawn, kv => kv.Key.StartsWith("Polyline@ELVABEX-ממ״ג מגרשים"));
        Assert.Equal(1, drawn["RasterImage@ELVABEX-ממ״ג תמונות"]);
    }

    [Fact]
    public void Analysis_result_is_drawn_with_its_legend_block_and_image()
    {
        var kinds = Analysis.Kinds(out var e)!;
        // Of the kinds offered, slope is the only one marked available.
        Assert.Equal("slope", Assert.Single(kinds.Kinds, k => k.Available).Id);
        // The analysis area is a 400 m square.
        var res = Analysis.Run(new AnalysisRequest { Kind = "slope", Bbox = new double[] { 179900, 664880, 180300, 665280 } }, out e)!;
        var doc = Application.DocumentManager.Add("acad.dwt");

        // Reflection returns the value tuple boxed, and the cast unpacks the notes and the number
        // of failures. The offset is zero and the palette is "aci".
        var (notes, failed) = ((List<string>, int))Call("AnalysisRun", "Draw", doc, res, new double[2], true, "aci", false)!;
        Assert.Equal(0, failed);
        Assert.StartsWith("שיפוע: ", notes[0]);
        Assert.Contains(notes, n => n.StartsWith("המקרא הוא הבלוק "));
        var drawn = Drawn(doc.Database);
        // The legend arrives as a single block reference in model space, whatever its block is
        // named.
        Assert.Equal(1, drawn.Where(kv => kv.Key.StartsWith("BlockReference@")).Sum(kv => kv.Value));
        Assert.Equal(1, drawn["RasterImage@ELVABEX-ניתוח-שיפוע"]);
    }

    [Fact]
    public void Height_blocks_are_read_back_into_the_buildings_sent()
    {
        // The sun panel's buildings (AnalysisRun.PickBuildings): two closed polylines of one layer, a height block in the first.
        var doc = Application.DocumentManager.Add("acad.dwt");
        var db = doc.Database;
        // Two closed 20 m squares on layer 0, 100 m apart along x, built in one committed
        // transaction.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (var x in new[] { 0.0, 100.0 })
            {
                var pl = new Polyline { Layer = "0", Closed = true };
                foreach (var (dx, dy) in new[] { (0, 0), (20, 0), (20, 20), (0, 20) })
                    pl.AddVertexAt(pl.NumberOfVertices, new Autodesk.AutoCAD.Geometry.Point2d(x + dx, dy), 0, 0, 0);
                space.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }
            tr.Commit();
        }
        // Places one height block reading 12.5 at (10, 10), which lies inside the first square
        // only.
        Call("BlockDb", "InsertHeight", db, new List<(double[], double)> { (new double[] { 10, 10 }, 12.5) }, 1.0);
        // Reads back the closed polylines of layer "0" as rings and the height blocks as a point
        // with its height.
        var (rings, blocks) = ((List<List<double[]>>, List<(double[], double)>))Call("BlockDb", "ReadBuildings", db, "0")!;
        Assert.Equal((2, 1), (rings.Count, blocks.Count));
        // 9 is the default height. The first ring holds the 12.5 block and takes it, while the
        // second has none and gets 9, so exactly one height came from a block.
        var sent = Analysis.Buildings(rings, blocks, 9, new double[2], out int fromBlocks);
        Assert.Equal(1, fromBlocks);
        Assert.Equal(new double?[] { 12.5, 9 }, sent.Select(b => Json.Num(b, "h")));
    }

    [Fact]
    public void Statistics_map_is_drawn()
    {
        var vars = Stats.Variables(out var e)!;
        // Uses the first variable, method and palette the site offers, with six classes, for one
        // city.
        var map = Stats.Map(new StatsRequest { Variable = vars.Variables[0].Id, Classes = 6, Method = vars.Methods[0].Id,
            Palette = vars.Palettes[0].Id, Theme = "light", City = "תל אביב-יפו" }, out e)!;
        var db = Application.DocumentManager.Add("acad.dwt").Database;
        // This is a fresh drawing with no offset, drawn with WriteOffset on, as the statistics
        // runner does.
        var res = Draw(db, map.Answer, map.Catalog, writeOffset: true);     // StatsMapRun, on a drawing without an offset
        Assert.Equal(0, Get<int>(res, "FailedHatches"));
        // Stats.Expected gives the hatch and outline counts the map should produce, and the
        // drawing is compared with them by entity type.
        var (fills, outlines, _) = Stats.Expected(map);
        var drawn = Drawn(db);
        Assert.Equal((fills, outlines), (drawn.Where(kv => kv.Key.StartsWith("Hatch@")).Sum(kv => kv.Value),
            drawn.Where(kv => kv.Key.StartsWith("Polyline@")).Sum(kv => kv.Value)));
        Assert.Equal(map.Classes + 2, Get<HashSet<string>>(res, "Layers").Count);      // the classes, the outlines, the sources
        // Six classes of four areas leave two empty, each on its own layer named by its range.
        Assert.Equal(2, map.Answer.Layers.Count(l => l.Id != "stats.outline" && l.Features.Count == 0));
        // An empty class still gets a layer named after its value range, for example 17000–18200.
        Assert.Contains("ELVABEX-צפיפות אוכלוסין 17000–18200", Get<HashSet<string>>(res, "Layers"));
    }

    // ----- the dispatch rules -----------------------------------------------------------------

    [Fact]
    public void A_hit_id_splits_at_its_first_colon()
    {
        // Only the first colon splits the id, so "p1:files:a.dxf" gives "p1" and "files:a.dxf". An
        // id with no colon gives a null second part, as the source hits above show.
        Assert.Equal(("p1", "files:a.dxf"), new SearchHit { Id = "p1:files:a.dxf" }.Split());
    }

    [Fact]
    public void A_plan_info_hit_becomes_a_card_with_nothing_to_draw()
    {
        // The number is taken from the subtitle after "מידע · ", here 38/4. Without a subtitle,
        // the next assert shows the title is used as the number.
        var card = PlanCards.FromInfo(new SearchHit { Kind = "plan_info", Title = "תמא 38", Subtitle = "מידע · 38/4", Url = "https://x.example/a" });
        Assert.Equal(("38/4", "תמא 38", false, false), (card.Number, card.Name, card.Drawable, PlanCards.DrawAtOnce(card)));
        Assert.Equal("תמא 38", PlanCards.FromInfo(new SearchHit { Kind = "plan_info", Title = "תמא 38" }).Number);
    }

    [Fact]
    public void Only_an_absolute_https_link_is_kept()
    {
        Assert.Equal("https://mavat.example/plan/1", Search.SafeUrl("https://mavat.example/plan/1"));
        // null, empty, plain http and a javascript: link are all rejected, so only an absolute
        // https address passes.
        Assert.All(new[] { null, "", "http://mavat.example/plan/1", "javascript:alert(1)" },
            u => Assert.Null(Search.SafeUrl(u)));
    }

    // ----- the errors ----------------------------------------------------------------------------

    [Fact]
    public void An_unsafe_link_leaves_the_hit_without_one()
    {
        // Two results go in and a single hit comes out, with no link. Of the warnings, only the
        // string is kept and the number 3 is dropped.
        var a = Search.Parse(Json.Parse("{\"results\":[{\"kind\":\"plan\",\"id\":\"1\",\"title_he\":\"א\",\"url\":\"javascript:alert(1)\"}," +
            "{\"kind\":\"plan\",\"id\":\"2\"}],\"warnings\":[\"חלקי\",3]}"))!;
        Assert.Null(Assert.Single(a.Hits).Url);
        Assert.Equal(new[] { "חלקי" }, a.Warnings);
    }

    [Fact]
    public void The_sites_error_and_a_malformed_answer_are_reported()
    {
        // A query that is only whitespace returns null and puts the message to type a search into
        // e.
        Assert.Null(Search.Find(" ", null, out var e));
        Assert.Equal("כתבו מה לחפש.", e);
        Assert.Null(Search.Parse(Json.Parse("{\"ok\":true}")));               // SiteData.Ask reports it as SiteData.Unusual
    }

    [Fact]
    public void Nothing_found_is_an_empty_answer_not_an_error()
    {
        // A query that matches nothing gives a non-null answer with no hits, no warnings and no
        // error.
        var a = Search.Find("מילה שאין בשום מקום", null, out var e)!;
        Assert.Null(e);
        Assert.Empty(a.Hits);
        Assert.Empty(a.Warnings);
    }
}
