/*
 * Runs the plug-in's AI features against SiteServer, which SiteFixture serves, with no windows
 * involved. Call reaches the plug-in's static methods by reflection, whether they are public or
 * not. Drawing opens a fresh document, and Entities and Summary read its model space back.
 * SiteServer.Paid is static and shared by every test, so each test that needs paid calls sets it
 * and puts it back to false in a finally block. The other tests rely on the unpaid default.
 */
using System.Diagnostics;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;
using Elvabex.Plugin;
using Elvabex.Stubs;
using Xunit;

namespace Elvabex.Tests;

/// <summary>The AI jobs without their windows: the image tools (AiImage, PlotPng.Square, DrawImport, RasterDb) and the
/// server assistant's loop (Assistant, AiTools) as AiToolRun and AiRun join them; the person's own assistant through the
/// built sidecar and the bridge to the plug-in's tools; the other-drawing gate and the saved commands.</summary>
public class AiTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// The plug-in assembly, found through PluginApp, so Call can look up any of its types by the
    /// full name "Elvabex.Plugin." plus the type name.
    /// </summary>
    static readonly Assembly Plugin = typeof(PluginApp).Assembly;

    /// <summary>
    /// Picks the one static method with this name and argument count whose parameter types accept
    /// each non-null argument. A null argument matches any parameter, and if two overloads still
    /// fit, Single throws. The TargetInvocationException is unwrapped so that Assert.Throws sees
    /// the method's own exception, as Refusal and the qsave check rely on.
    /// </summary>
    static object Call(string type, string method, params object[] args)
    {
        var m = Plugin.GetType("Elvabex.Plugin." + type)!.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Single(x => x.Name == method && x.GetParameters().Length == args.Length
                && x.GetParameters().Zip(args).All(p => p.Second == null || p.First.ParameterType.IsInstanceOfType(p.Second)));
        try { return m.Invoke(null, args)!; }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    /// <summary>
    /// The view is centred at 180100,665080 and is 400 by 400 units. Placement.ViewBox reads this
    /// view back in the image test.
    /// </summary>
    static Document Drawing()
    {
        var doc = Application.DocumentManager.Add("acad.dwt");
        doc.Editor.SetCurrentView(new ViewTableRecord { CenterPoint = new Point2d(180100, 665080), Width = 400, Height = 400 });
        return doc;
    }

    /// <summary>
    /// The id is the tool name, so results can be matched to calls by id. The input must parse to a
    /// JSON object, or the cast throws.
    /// </summary>
    static AiCall Ai(string name, string input) => new() { Id = name, Name = name, Input = (Dictionary<string, object>)Json.Parse(input) };

    /// <summary>AiTools.Step over the calls, as AiRun.RunCalls hands them on: one result a call, in order.</summary>
    static List<object> Step(Database db, params AiCall[] calls) => (List<object>)Call("AiTools", "Step", db, calls.ToList());

    static List<Entity> Entities(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
    }

    /// <summary>
    /// Lists each entity as "Type@Layer", sorted ordinally so the asserts do not depend on drawing
    /// order. With no filter given, every entity is kept.
    /// </summary>
    static string Summary(Database db, Func<Entity, bool> keep = null) => string.Join(", ",
        Entities(db).Where(keep ?? (_ => true)).Select(e => e.GetType().Name + "@" + e.Layer).Order(StringComparer.Ordinal));

    /// <summary>
    /// Builds the nested DrawImport.Options through reflection. Offset is set only when one is
    /// given; otherwise the type's default stays.
    /// </summary>
    static object Options(string palette, double[] offset = null, bool keepRgb = false)
    {
        var o = Activator.CreateInstance(Plugin.GetType("Elvabex.Plugin.DrawImport+Options")!)!;
        o.GetType().GetField("Palette")!.SetValue(o, palette);
        o.GetType().GetField("KeepRgb")!.SetValue(o, keepRgb);
        if (offset != null) o.GetType().GetField("Offset")!.SetValue(o, offset);
        return o;
    }

    static int Count(object drawn) => (int)drawn.GetType().GetField("Count")!.GetValue(drawn)!;

    // ----- the AI image tools and the server assistant --------------------------------------------

    [Fact]
    public void Image_tools_plot_the_square_and_draw_or_attach_the_answer()
    {
        var doc = Drawing(); var db = doc.Database;
        var sq = AiImage.CentreSquare((double[])Call("Placement", "ViewBox", doc.Editor));
        // schema's placement, decided before its window opens: an empty drawing draws at offset 0,0.
        var where = Itm.Decide(Call("Placement", "ReadOffset", db) != null, (bool)Call("Placement", "Empty", db), new[] { 180100.0, 665080 });
        Assert.Equal(Itm.Placement.ViewCentre, where);
        var offset = new double[2];
        // The arguments are kept in an array because Invoke writes any out value back into it.
        // plot[2] then holds what Square returned through its third argument, and null there means
        // no error.
        var plot = new object[] { db, sq, null };
        var png = (byte[])Call("PlotPng", "Square", plot);
        Assert.Null(plot[2]);
        // Prices and cost texts load while unpaid, whereas the trace right after is refused with
        // NoCubes.
        var prices = AiImage.Prices(out var e);                                                       // prices load unpaid
        Assert.Equal(("עולה בערך 5 קיובים", "עולה בערך 6 קיובים"), (AiImage.CostText(prices, "trace"), AiImage.CostText(prices, "upscale")));
        Assert.Null(AiImage.Trace(png, sq, out e));                                                   // the window says it
        Assert.Equal(AiImage.NoCubes, e);

        // From here the calls are charged; the finally block restores the unpaid state even when
        // an assert fails.
        SiteServer.Paid = true;
        try
        {
            string palette = (string)Call("Placement", "ReadPalette", db);
            var traced = AiImage.Trace(png, sq, out e)!;
            // The trace answer draws two entities, a frame polyline and its label MText, each on
            // the layer the palette names.
            Assert.Equal(2, Count(Call("DrawImport", "Run", db, traced.Answer, traced.Catalog, Options(palette))));
            Assert.Equal("MText@ELVABEX-המרה - מסגרת - תוויות, Polyline@ELVABEX-המרה - מסגרת", Summary(db));
            Assert.Equal("המרה: הושלם. מצב דמו, לא חויב.", AiImage.DoneText(AiImage.Tool("trace"), traced.Cubes, traced.Mock));

            // A placeholder file under a unique temporary name, so that Save has a drawing path to
            // name the PNG after.
            var dwg = Path.Combine(Path.GetTempPath(), "elvabex-ai-" + Guid.NewGuid().ToString("N") + ".dwg");
            File.WriteAllText(dwg, "drawing");
            var image = AiImage.Enhance(png, sq, "upscale", out e)!;
            var saved = AiImage.Save(image, dwg, "enhance", new DateTime(2025, 1, 2, 3, 4, 5));
            // The PNG is named after the drawing, then the tool, then the given time as
            // yyyyMMdd-HHmmss. For example, 2 January 2025 at 03:04:05 gives
            // "-ELVABEX-enhance-20250102-030405.png".
            Assert.Equal(Path.ChangeExtension(dwg, null) + "-ELVABEX-enhance-20250102-030405.png", saved);
            Call("RasterDb", "Attach", db, saved, image.Bbox, AiImage.Tool("enhance").Layer, true);
            var raster = Assert.Single(Entities(db).OfType<RasterImage>());
            // The square is read as [minX, minY, maxX, maxY], so the raster's x axis must span
            // exactly the square's width, sq[2] - sq[0].
            Assert.Equal(("ELVABEX-חידוד", sq[2] - sq[0]), (raster.Layer, raster.Orientation.Xaxis.Length));

            // schema: the lot is sent in ITM, and the answer drawn back at the offset.
            var lot = new List<double[]> { new[] { sq[0], sq[1] }, new[] { sq[2], sq[1] }, new[] { sq[2], sq[3] }, new[] { sq[0], sq[3] } };
            var body = AiImage.SchemaBody(lot.Select(p => Itm.ToItm(p, offset)).ToList(), "בניין אחד", AiImage.SchemaModels[0].id,
                new Dictionary<string, double?> { ["units"] = 12, ["coverage"] = null }, png, true);
            var schema = AiImage.Schema(body, out e)!;
            // The same zero offset goes both ways, to ITM for the request and back to the drawing
            // for the answer, and KeepRgb keeps the answer's own colours.
            var drawn = Call("DrawImport", "Run", db, schema.Answer, schema.Catalog, Options(palette, offset, keepRgb: true));
            Assert.Equal(4, Count(drawn));                                                     // lot, building and its fill, rules table
            Assert.Equal("Hatch@ELVABEX-סכמה - בניין - מילוי, Polyline@ELVABEX-סכמה - בניין, Polyline@ELVABEX-סכמה - מגרש, Table@ELVABEX-טבלאות",
                Summary(db, x => x.Layer.Contains("סכמה") || x is Table));
            Assert.Equal("סכמה פשוטה לפי הבקשה: בניין אחד", schema.Rationale);
            File.Delete(dwg); File.Delete(saved);
        }
        finally { SiteServer.Paid = false; }
    }

    [Fact]
    public void Server_assistant_runs_the_tasks_calls_in_the_drawing_and_sends_the_results()
    {
        SiteServer.Paid = true;
        try
        {
            var doc = Drawing(); var db = doc.Database;
            var ctx = (Dictionary<string, object>)Call("AiTools", "Context", db);
            Assert.Null(ctx["extents"]);                                                   // empty: no sentinel extents
            // Stands for "nothing selected" in the context sent to the server.
            ctx["selection"] = null;
            var r = Assistant.Start("חדר 4 על 3", Assistant.Sonnet, ctx, null);
            Assert.Equal("tool_calls", r.State);
            Assert.All(r.Calls, c => Assert.True((bool)Call("AiTools", "Handles", c.Name!)));
            // Runs the server's calls in the drawing; the results go back in the same order, keyed
            // to the task id.
            var results = Step(db, r.Calls.ToArray());
            var done = Assistant.Results(r.TaskId!, results!);
            Assert.Equal(("done", "מצב דמו — לא חויב"), (done.State, Assistant.CostLine(done)));
            var text = Assert.IsType<DBText>(Assert.Single(Entities(db)));
            // The text drawn carries the task's own words, at height 2.5.
            Assert.Equal(("חדר 4 על 3", 2.5), (text.TextString, text.Height));
            // The final answer cites the handle of what was drawn, which proves the results
            // reached the server.
            Assert.Contains(text.Handle.ToString(), done.Text);
            Assert.True(Assistant.Start("עוד אחד", Assistant.Sonnet, ctx, r.TaskId).Continued);   // AiRun.Previous
        }
        finally { SiteServer.Paid = false; }
    }

    [Fact]
    public void Step_draws_with_every_tool_and_query_entities_reads_it_back()
    {
        var db = Drawing().Database;
        // Nine calls in one step: r[0] answers set_layer and r[8] answers get_layers. The calls
        // that follow set_layer draw on its layer unless they name their own.
        var r = Step(db,
            Ai("set_layer", "{\"name\":\"קירות\",\"color\":1}"),
            Ai("create_line", "{\"start\":[0,0],\"end\":[4,0]}"),
            Ai("create_polyline", "{\"points\":[[0,0],[4,0],[4,3],[0,3]],\"closed\":true,\"layer\":\" חדר \"}"),
            Ai("create_circle", "{\"center\":[2,1.5],\"radius\":0.5}"),
            Ai("create_arc", "{\"center\":[0,0],\"radius\":1,\"start_angle\":0,\"end_angle\":90}"),
            Ai("create_text", "{\"position\":[0,4],\"text\":\"חדר\",\"height\":0.25,\"rotation\":90}"),
            Ai("create_mtext", "{\"position\":[0,6],\"text\":\"שורה\\nשנייה\",\"height\":0.2,\"width\":3}"),
            Ai("insert_elvabex_block", "{\"element\":\"level\",\"position\":[6,6],\"attributes\":{\"level\":\"3.2\"}}"),
            Ai("get_layers", "{}"));
        Assert.All(r, x => Assert.False(Json.Bool(x, "is_error"), Json.Str(x, "content")));
        Assert.Equal("{\"current\":\"קירות\",\"created\":true}", Json.Str(r[0], "content"));
        var layers = Json.Parse(Json.Str(r[8], "content")!);
        Assert.Equal("קירות", Json.Str(layers, "current"));
        var walls = Json.Arr(layers, "layers")!.Single(l => Json.Str(l, "name") == "קירות");
        // Five objects: the line, circle, arc, text and mtext. The polyline names its own layer,
        // trimmed of its spaces to "חדר", and the block goes elsewhere.
        Assert.Equal((1.0, 5.0), (Json.Num(walls, "color"), Json.Num(walls, "objects")));      // all but the polyline and block

        var all = Json.Parse(Json.Str(Step(db, Ai("query_entities", "{}"))[0], "content")!);
        // Seven entities: the six drawn shapes plus the block reference. Each has a different
        // type, which is why ToDictionary can key them by type.
        Assert.Equal(7.0, Json.Num(all, "count"));
        var found = Json.Arr(all, "entities")!.ToDictionary(x => Json.Str(x, "type")!);
        Assert.Equal(("קירות", 4.0), (Json.Str(found["LINE"], "layer"), Json.Num(found["LINE"], "length")));
        // The closed 4 by 3 rectangle has area 4 × 3 = 12.
        Assert.Equal(("חדר", 12.0), (Json.Str(found["LWPOLYLINE"], "layer"), Json.Num(found["LWPOLYLINE"], "area")));
        Assert.Equal(90.0, Json.Num(found["ARC"], "end_angle"));
        Assert.Equal("שורה\nשנייה", Json.Str(found["MTEXT"], "text"));
        var block = Json.Parse(Json.Str(r[7], "content")!);
        Assert.Equal((Json.Str(block, "handle"), Json.Str(block, "layer")), (Json.Str(found["INSERT"], "handle"), Json.Str(found["INSERT"], "layer")));

        // The window's corners come in any order. count is every match, while returned is capped
        // at 1 by limit, and next_offset 1 is where the next page would start.
        var window = Json.Parse(Json.Str(Step(db, Ai("query_entities", "{\"window\":[[5,-1],[1.9,1.6]],\"limit\":1}"))[0], "content")!);
        Assert.Equal((3.0, 1.0, 1.0), (Json.Num(window, "count")!.Value, Json.Num(window, "returned")!.Value, Json.Num(window, "next_offset")!.Value));
    }

    [Fact]
    public void Step_turns_each_bad_call_into_its_own_error_and_runs_the_rest()
    {
        var db = Drawing().Database;
        // A locked layer, committed before the step, so that drawing on it has to fail.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            var locked = new LayerTableRecord { Name = "נעול", IsLocked = true };
            table.Add(locked); tr.AddNewlyCreatedDBObject(locked, true); tr.Commit();
        }
        // Eleven calls: ten bad in different ways, and one good line last, to show that the
        // failures do not stop the rest.
        var r = Step(db,
            Ai("draw_house", "{}"),
            Ai("create_polyline", "{\"points\":[[0,0]]}"),
            Ai("create_polyline", "{\"points\":[[0,0],[1]]}"),
            Ai("create_line", "{\"start\":[0,0]}"),
            Ai("create_circle", "{\"center\":[0,0],\"radius\":0}"),
            Ai("create_text", "{\"position\":[0,0],\"height\":1}"),
            Ai("set_layer", "{\"name\":\"a<b\"}"),
            Ai("create_line", "{\"start\":[0,0],\"end\":[1,1],\"layer\":\"נעול\"}"),
            Ai("insert_elvabex_block", "{\"element\":\"land-use\",\"position\":[0,0]}"),
            Ai("insert_elvabex_block", "{\"element\":\"level\",\"position\":[0,0],\"attributes\":{\"a\":\"1\",\"A\":\"2\"}}"),
            Ai("create_line", "{\"start\":[0,0],\"end\":[1,1]}"));
        Assert.Equal(new[]
        {
            "unknown tool draw_house", "points: at least 2 [x, y] points", "points: at least 2 [x, y] points",
            "end: [x, y] is required", "radius: a positive number is required", "text is required",
            "invalid layer name: a<b (no < > / \\ \" : ; ? * | , = `)", "layer נעול is locked",
            "element: one of plot-tag, level, north, scale-bar, bay-row, tree-row, stamp",
        }, r.Take(9).Select(x => Json.Str(x, "content")));
        // Two attribute names that differ only in case end in an ArgumentException, which is
        // reported with its type name rather than as a plain message.
        Assert.StartsWith("ArgumentException: ", Json.Str(r[9], "content"));                   // a fault, with its type
        Assert.Equal(Enumerable.Repeat(true, 10).Append(false), r.Select(x => Json.Bool(x, "is_error")));
        // Every result keeps its call's id and position, even the failed ones.
        Assert.Equal(r.Select(x => Json.Str(x, "id")), new[] { "draw_house", "create_polyline", "create_polyline", "create_line",
            "create_circle", "create_text", "set_layer", "create_line", "insert_elvabex_block", "insert_elvabex_block", "create_line" });
        // Only the last line was drawn; no failed call left an entity behind.
        Assert.IsType<Line>(Assert.Single(Entities(db)));
        Assert.False((bool)Call("AiTools", "Handles", "run_lisp"));                             // AiRun asks the person
        // The text after the ";" outside a string is dropped, while the ";" inside the quoted
        // string stays, and the lines are joined with a space.
        Assert.Equal("(setq a 1) (setq b \";\")", Assistant.OneLine("(setq a 1) ; one\n(setq b \";\")"));      // its code on one line, the comment left out
        Assert.False((bool)Call("AiTools", "Handles", "zoom"));
    }

    [Fact]
    public void Parse_reads_needs_confirm_and_a_402_keeps_the_task_and_its_charge()
    {
        // A needs_confirm answer in which the cubes spent have reached the cap, both 40.
        var ask = Assistant.Parse(200, Json.Parse("{\"ok\":true,\"task_id\":\"t9\",\"state\":\"needs_confirm\",\"cubes_so_far\":40,\"cap\":40}"));
        Assert.Equal(("needs_confirm", "t9", null), (ask.State, ask.TaskId, ask.Error));
        Assert.Equal("המשימה הגיעה ל-40 קיובים. להמשיך?", Assistant.ConfirmText(ask.CubesSoFar));
        Assert.Equal("עד עכשיו ≈ 40 קיובים · תקרה 40", Assistant.CostLine(ask));

        // Mid-task the cubes run out: AiRun stops the task it knows (a stopped one it just ends), and shows the charge.
        var mid = Assistant.Parse(402, Json.Parse("{\"ok\":false,\"task_id\":\"t9\",\"state\":\"stopped\",\"cubes_charged\":12,\"error\":\"insufficient-credits\"}"));
        Assert.Equal((Assistant.NoCubes, "stopped", "t9", 12), (mid.Error, mid.State, mid.TaskId, mid.CubesCharged));
        Assert.Equal("המשימה חויבה ב-12 קיובים", Assistant.CostLine(mid));
        // A 402 with no task id cannot be stopped, so it parses as failed with no charge.
        var first = Assistant.Parse(402, Json.Parse("{\"ok\":false,\"state\":\"tool_calls\",\"error\":\"insufficient-credits\"}"));
        Assert.Equal((Assistant.NoCubes, "failed", null, null), (first.Error, first.State, first.TaskId, first.CubesCharged));

        var empty = Assistant.Parse(200, Json.Parse("{\"ok\":true,\"task_id\":\"t9\",\"state\":\"tool_calls\",\"calls\":[{\"name\":\"zoom\"}]}"));
        Assert.Equal(("failed", "השרת של ELVABEX לא ענה כרגיל"), (empty.State, empty.Error));  // a call without an id is no call

        SiteServer.Paid = true;
        try
        {
            // Opus with an empty context; Confirm and Stop on the new task both come back without
            // an error.
            var r = Assistant.Start("קו", Assistant.Opus, Json.Obj(), null);
            Assert.Null(Assistant.Confirm(r.TaskId!).Error);
            Assert.Null(Assistant.Stop(r.TaskId!).Error);
        }
        finally { SiteServer.Paid = false; }
    }

    // ----- the person's own assistant ------------------------------------------------------------

    /// <summary>What AiLocal.Tool does on the UI thread, less the pane: the other-drawing tools, and one AiTools.Step a
    /// call on the drawing the request was sent from. (SavedCommands.Tool builds the pane's card: WPF.)</summary>
    static object Tool(Document doc, string name, Dictionary<string, object> args)
    {
        // The other-drawing tools are checked first; every other name goes through AiTools.Step.
        if ((bool)Call("OtherDrawings", "IsTool", name)) return Call("OtherDrawings", "Tool", name, args, doc);
        // A null argument set becomes an empty one, and the single result is unwrapped for the
        // bridge.
        var r = Step(doc.Database, new AiCall { Id = "mcp", Name = name, Input = args ?? new() })[0];
        return LocalAi.Unwrap(r);
    }

    [Fact]
    public void Local_assistant_draws_through_the_sidecar_its_config_starts()
    {
        var doc = Drawing();
        // The bridge runs each tool call through Tool on this test's document. Its token is
        // written to a file, and the sidecar's config points at that file.
        using var bridge = new BridgeServer((name, args) => Tool(doc, name, args));
        var work = Path.Combine(Path.GetTempPath(), "elvabex-ai-local-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var tokenFile = Path.Combine(work, "token");
        File.WriteAllText(tokenFile, bridge.Token);
        var launch = LocalAi.Build(Provider.Claude, "קו", 0, null, "sonnet", SidecarTests.SidecarDll(), bridge.Port, tokenFile, work);
        File.WriteAllText(launch.ConfigPath!, launch.ConfigJson);

        // The CLI reads the config and starts the sidecar with its command and arguments (here the dll, through dotnet).
        var server = Json.Get(Json.Parse(File.ReadAllText(launch.ConfigPath!)), "mcpServers", LocalAi.Server);
        var si = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        si.ArgumentList.Add(Json.Str(server, "command")!);
        foreach (var a in Json.Arr(server, "args")!) si.ArgumentList.Add((string)a);
        using var p = Process.Start(si)!;
        // One JSON-RPC request per stdin line and one answer per stdout line. A result with
        // isError set is given an "error: " prefix so the asserts can tell it apart.
        string Rpc(int id, string name, string args)
        {
            p.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"" + name + "\",\"arguments\":" + args + "}}");
            var answer = Json.Parse(p.StandardOutput.ReadLine()!);
            return (Json.Bool(answer, "result", "isError") ? "error: " : "") + Json.Str(Json.Arr(answer, "result", "content")![0], "text");
        }
        // initialize must come first; its answer names the server "elvabex".
        p.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}");
        Assert.Equal("elvabex", Json.Str(Json.Parse(p.StandardOutput.ReadLine()!), "result", "serverInfo", "name"));

        var drawn = Json.Parse(Rpc(2, "create_line", "{\"start\":[1,2],\"end\":[4,6],\"layer\":\"עוזר\"}"));
        var read = Json.Parse(Rpc(3, "query_entities", "{\"type\":\"line\"}"));
        var line = Assert.Single(Json.Arr(read, "entities")!);
        // The line from 1,2 to 4,6 has legs 3 and 4, so its length is 5.
        Assert.Equal((Json.Str(drawn, "handle"), "עוזר", 5.0), (Json.Str(line, "handle"), Json.Str(line, "layer"), Json.Num(line, "length")));
        // No drawing has been named in this run, so the other-drawing gate refuses it through the
        // sidecar too.
        Assert.StartsWith("error: Only a drawing the person named", Rpc(4, "other_file_inspect", "{\"path\":\"C:\\\\plans\\\\other.dwg\"}"));
        Assert.Equal("error: radius: a positive number is required", Rpc(5, "create_circle", "{\"center\":[0,0],\"radius\":-1}"));
        // Closing stdin ends the sidecar; the test waits for it for up to 30 seconds.
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(30000));
        Directory.Delete(work, true);
    }

    [Fact]
    public void Other_drawing_is_read_only_when_the_person_named_or_attached_it()
    {
        var doc = Drawing();
        object Inspect(string path) => Call("OtherDrawings", "Tool", "other_file_inspect", Json.Obj("path", path), doc);
        // The refusal's text, from the ToolFailed that Call rethrows unwrapped.
        string Refusal(string path) => Assert.Throws<ToolFailed>(() => Inspect(path)).Message;

        // A unique folder name, so that the file does not exist until the test writes it.
        var name = "C:\\elvabex-ai-" + Guid.NewGuid().ToString("N")[..8] + "\\other.dwg";
        var full = OtherFile.Normalize(name, out _);
        // Starts with nothing named, so the first refusals come from the gate itself.
        Call("OtherDrawings", "NewConversation");
        Assert.Equal("only files on this computer or the office network, not web addresses", Refusal("https://x/other.dwg"));
        Assert.StartsWith("Only a drawing the person named in this conversation", Refusal(name));
        Call("OtherDrawings", "Said", "ההערות ב-C:\\notes\\read.txt, השרטוט ב-" + name);                       // a drawing after a path that is no drawing
        // The gate now lets the path through, so the refusal moves on to the file being missing.
        Assert.Equal("the file " + full + " was not found", Refusal(name));
        Call("OtherDrawings", "NewConversation");
        Call("OtherDrawings", "Said", "תעתיק את הבלוקים מ-" + name.Replace('\\', '/') + " בבקשה");       // another spelling of the same path
        Assert.Equal("the file " + full + " was not found", Refusal(name));
        // A file that exists but holds no drawing is the next refusal.
        File.WriteAllText(full, "x");
        Assert.Equal("the file is empty or not a drawing", Refusal(name));

        // A drawing the stand-in can read back: what other_file_inspect reports of it.
        var other = new Database(true, true);
        using (var tr = other.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(other), OpenMode.ForWrite);
            var l = new Line(new Point3d(0, 0, 0), new Point3d(3, 4, 0));
            ms.AppendEntity(l); tr.AddNewlyCreatedDBObject(l, true); tr.Commit();
        }
        // Adds a block named "עמוד" with one entity to the given database and commits it.
        BlockTableRecord Block(Database db, Entity e)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var b = new BlockTableRecord { Name = "עמוד" };
            ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(b);
            b.AppendEntity(e); tr.Commit();
            return b;
        }
        Block(other, new Line(new Point3d(0, 0, 0), new Point3d(0, 5, 0)));
        other.SaveAs(full, DwgVersion.Current);
        Assert.Contains("\"LINE\":1", Json.Write(Inspect(name)));

        // import_blocks with "replace": our block of the same name takes the other drawing's line.
        var mine = Block(doc.Database, new Circle(Point3d.Origin, Vector3d.ZAxis, 1));
        var imported = Call("OtherDrawings", "Tool", "import_blocks", Json.Obj("path", name, "names", new List<object> { "עמוד" }, "duplicates", "replace"), doc);
        Assert.Equal(new object[] { "עמוד" }, Json.Arr(imported, "imported"));
        using (var tr = doc.Database.TransactionManager.StartTransaction())
            Assert.IsType<Line>(tr.GetObject(Assert.Single(mine.Cast<ObjectId>()), OpenMode.ForRead));
        Call("OtherDrawings", "NewConversation");
        // The naming lasts only for one conversation.
        Assert.StartsWith("Only a drawing the person named", Refusal(name));                      // a new conversation forgets it
        File.Delete(full);
    }

    [Fact]
    public void Saved_command_is_checked_stored_and_listed_and_a_changed_file_is_not_loaded()
    {
        var dir = Path.Combine(Path.GetTempPath(), "elvabex-tools-" + Guid.NewGuid().ToString("N"));
        // Saved commands go to a unique temporary folder, and the finally block undoes this so
        // other tests use the normal folder.
        ToolStore.DirOverride = dir;
        try
        {
            const string Code = "(defun c:rect4 (/ p) (setq p (getpoint)) (command \"_.RECTANG\" p \"@4,3\"))";
            // The name is stored upper-case and the explanation trimmed.
            var t = (SavedTool)Call("MyTools", "Save", "rect4", Code, "  מלבן 4 על 3  ");
            Assert.Equal(("RECT4", "מלבן 4 על 3"), (t.Name, t.Explanation));
            Call("MyTools", "Save", "Rect4", Code.Replace("c:rect4", "c:Rect4").Replace("@4,3", "@5,3"), "מלבן 5 על 3");
            // "Rect4" is the same command as "rect4", so saving it replaced the first one rather
            // than adding a second.
            var listed = Assert.Single((List<SavedTool>)Call("MyTools", "List"));                  // re-saved, not twice
            Assert.Equal(("RECT4", "מלבן 5 על 3", true), (listed.Name, listed.Explanation, listed.Intact));
            Assert.EndsWith("(command \"_.RECTANG\" p \"@5,3\"))", ToolStore.Code(listed));
            Assert.Equal("(progn (load " + ToolStore.LispPath(listed.File) + " nil) (princ))", ToolStore.LoadExpression(new[] { listed }));

            // Editing the file on disk outside MyTools marks it as changed.
            File.AppendAllText(listed.File, "(command \"_.QSAVE\")\n");
            var changed = Assert.Single(ToolStore.List(dir));
            Assert.Equal((false, "הקובץ שונה מחוץ לתוסף, ולכן לא נטען"), (changed.Intact, changed.Problem));
            // With a changed file in the list, no load expression is built at all.
            Assert.Null(ToolStore.LoadExpression(new[] { changed }));
            // A command named qsave is refused with an InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Call("MyTools", "Save", "qsave", "(defun c:qsave () 1)", ""));
        }
        finally { ToolStore.DirOverride = null; Directory.Delete(dir, true); }
    }
}
