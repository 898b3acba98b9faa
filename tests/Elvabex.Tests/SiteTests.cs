using System.Net;
using System.Net.Sockets;
using Elvabex.Core;
using Elvabex.Stubs;
using Xunit;

// R3's sign-in and the site address are process-wide: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvabex.Tests;

/// <summary>The site stand-in on a free loopback port, R3 pointed at it and signed in.</summary>
public sealed class SiteFixture : IDisposable
{
    public SiteFixture()
    {
        int port = FreePort();
        SiteServer.Start(port);
        Environment.SetEnvironmentVariable("ELVABEX_SITE", "http://127.0.0.1:" + port);
        Assert.Null(R3.SignIn("surveyor@example.com", "any"));
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        R3.SignOut();
        SiteServer.Stop();
    }
}

/// <summary>Each Core client of the site once against the stand-in, and the error paths they handle.</summary>
public class SiteTests : IClassFixture<SiteFixture>
{
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
    static readonly double[] Lot = { 179990, 664990, 180110, 665090 };

    // ----- the clients -------------------------------------------------------------------------

    [Fact]
    public void Layers_and_registry_read_the_catalog()
    {
        Assert.Equal("חלקות", SiteData.Layers(out var e)?.Layer("parcels").Name);
        Assert.Null(e);
        var view = SiteData.ThemeView(SiteData.Registry(out e)!, "planning", "בסיס");
        Assert.Equal(new[] { "plan_blue", "plan_zones" }, view.Sources[0].Layers.Select(l => l.Id));
    }

    [Fact]
    public void Locate_finds_the_address_and_the_parcel()
    {
        Assert.Equal(new double[] { 180075, 665020 }, SiteData.Locate("הרצל 12 תל אביב", out var e)?.Point);
        Assert.Equal("גוש 6216 חלקה 47", SiteData.Locate(6216, 47, out e)?.Label);
    }

    [Fact]
    public void Plans_test_the_point_and_the_parcel()
    {
        var atParcel = SiteData.Plans(null, 6216, 47, false, out var e)!.Plans.Select(p => p.Number);
        Assert.Equal(new[] { "502-0123456", "תמא 38" }, atParcel);
        var approved = SiteData.Plans(new double[] { 180250, 665250 }, 0, 0, true, out e)!.Plans.Select(p => p.Number);
        Assert.Equal(new[] { "תמא 38" }, approved);
    }

    [Fact]
    public void Extract_keeps_what_meets_the_bbox_the_polygon_or_the_plans()
    {
        var box = SiteData.Extract(new ExtractRequest { Layers = { "parcels" }, Bbox = new double[] { 179990, 664990, 180060, 665030 } }, out var e)!;
        Assert.Equal(new[] { "45", "46" }, box.Layers[0].Features.Select(f => f.Label));
        var poly = SiteData.Extract(new ExtractRequest { Layers = { "buildings" }, Polygon = new() { new double[] { 180200, 665200 }, new double[] { 180260, 665200 }, new double[] { 180260, 665260 } } }, out e)!;
        Assert.Equal("b4", Assert.Single(poly.Layers[0].Features).Id);
        var plan = SiteData.Extract(new ExtractRequest { Layers = { "plan_blue", "contours" }, PlanNumbers = new() { "502-0654321" }, ApprovedOnly = false }, out e)!;
        Assert.Equal("502-0654321", Assert.Single(plan.Layers[0].Features).Id);
        Assert.Equal(new[] { "24", "25" }, plan.Layers[1].Features.Select(f => f.Label));
    }

    [Fact]
    public void Search_matches_the_words()
    {
        var hits = Search.Find("התחדשות אחד העם", null, out var e)!.Hits;
        Assert.Equal(new[] { "plan:502-0654321", "project:p2" }, hits.Select(h => h.Kind + ":" + h.Id));
    }

    [Fact]
    public void Plan_card_and_docs()
    {
        var card = PlanCards.Card("502-0123456", out var e)!;
        Assert.True(card.Approved);
        Assert.Equal("12.0 דונם", PlanCards.Rows(card).Single(r => r.Item1 == "שטח").Item2);
        Assert.Single(PlanCards.Docs("502-0123456", out e)!.Tasrit);
    }

    [Fact]
    public void Projects_pull_upload_and_outputs()
    {
        Assert.Equal(new[] { "p1", "p2", "g1" }, ProjectData.Projects(out var e)?.Select(p => p.Id));
        var m = ProjectData.Manifest("p1", out e)!;
        Assert.Equal(4, m.Items.Single(i => i.Key == "parcels").Count);
        Assert.Equal(4, ProjectData.Pull("p1", new[] { "parcels" }, out e)!.Answer.Count);
        var path = Path.Combine(Path.GetTempPath(), "site-test.dxf");
        File.WriteAllText(path, "0\nEOF\n");
        Assert.Equal("site-test.dxf", ProjectData.Upload("p1", path, out e)?.Filename);
        Assert.Contains(ProjectData.Manifest("p1", out e)!.Files, f => f.Filename == "site-test.dxf");
        int first = ProjectData.SaveOutput("p1", Png, "d1", "שרטוט", "s1", "גיליון", out e);
        Assert.Equal(first + 1, ProjectData.SaveOutput("p1", Png, "d1", "שרטוט", "s1", "גיליון", out e));
    }

    [Fact]
    public void Analysis_runs_the_slope()
    {
        Assert.True(Analysis.Kinds(out var e)!.Kinds.Single(k => k.Id == "slope").Available);
        var r = Analysis.Run(new AnalysisRequest { Kind = "slope", Bbox = new double[] { 179900, 664880, 180300, 665280 } }, out e)!;
        Assert.Equal(new[] { 40, 40 }, Pptx.PngSize(r.Image));
        Assert.StartsWith("שיפוע ממוצע 1.", r.Summary);
    }

    [Fact]
    public void Stats_paints_the_classes()
    {
        var cat = Stats.Variables(out var e)!;
        var map = Stats.Map(new StatsRequest { Variable = cat.Variables[0].Id, Classes = 3, City = "תל אביב-יפו" }, out e)!;
        Assert.Equal(3, map.Classes);
        Assert.Equal((4, 4, 0), Stats.Expected(map));
    }

    [Fact]
    public void Ai_tools_answer_when_paid()
    {
        SiteServer.Paid = true;
        try
        {
            Assert.Equal(5, AiImage.Prices(out var e)["trace"]);
            Assert.Equal(Png, AiImage.Enhance(Png, Lot, "sharpen", out e)?.Bytes);
            Assert.Equal("1×1", AiImage.Trace(Png, Lot, out e)!.Answer.Layers[0].Features[0].Label);
            var ring = new List<double[]> { new double[] { 0, 0 }, new double[] { 10, 0 }, new double[] { 10, 10 } };
            var rules = new Dictionary<string, double?> { ["floors"] = 4 };
            Assert.Equal(2, AiImage.Schema(AiImage.SchemaBody(ring, "בניין", "claude-sonnet-5", rules, null, true), out e)!.Answer.Layers.Count);
        }
        finally { SiteServer.Paid = false; }
    }

    [Fact]
    public void Assistant_runs_a_task_when_paid()
    {
        SiteServer.Paid = true;
        try
        {
            Assert.True(Assistant.ServerMocks());
            var r = Assistant.Start("שלום", Assistant.Sonnet, Json.Obj(), null);
            Assert.Equal("tool_calls", r.State);
            Assert.Equal("שלום", Json.Str(r.Calls[0].Input, "text"));
            var done = Assistant.Results(r.TaskId!, new List<object?> { Assistant.Result(r.Calls[0].Id!, "ok") });
            Assert.Equal(("done", "בוצע: ok"), (done.State, done.Text));
        }
        finally { SiteServer.Paid = false; }
    }

    // ----- the error paths ---------------------------------------------------------------------

    [Fact]
    public void Not_signed_in_asks_to_sign_in()
    {
        R3.SignOut();
        try
        {
            Assert.Null(R3.Account(out _).State);
            SiteData.Layers(out var e);
            Assert.Equal(R3.SignInFirst, e);
            Assert.Equal(R3.SignInFirst, R3.Call(HttpMethod.Get, "/api/site/data/layers", null, 10, out int status, out _));
            Assert.Equal(401, status);
        }
        finally { Assert.Null(R3.SignIn("surveyor@example.com", "any")); }
        var account = R3.Account(out _);
        Assert.Equal(("signed-in", 0L), (account.State, account.Cubes));
    }

    [Fact]
    public void The_sites_own_error_text_is_shown()
    {
        Assert.Null(SiteData.Locate("רחוב שאין כמותו", out var e));
        Assert.Equal("הכתובת לא נמצאה.", e);
    }

    [Fact]
    public void A_non_200_status_is_no_transport_error()
    {
        Assert.Null(R3.Call(HttpMethod.Get, "/api/nowhere", null, 10, out int status, out var json));
        Assert.Equal(404, status);
        Assert.False(Json.Bool(json, "ok"));
    }

    [Fact]
    public void A_malformed_answer_is_unusual()
    {
        int port = SiteFixture.FreePort();
        using var odd = new HttpListener();
        odd.Prefixes.Add($"http://127.0.0.1:{port}/");
        odd.Start();
        var answer = Task.Run(() =>
        {
            var c = odd.GetContext();
            c.Response.OutputStream.Write("{\"ok\":true,\"sources\":[{\"id\":\"x\"}]}"u8);
            c.Response.Close();
        });
        var site = Environment.GetEnvironmentVariable("ELVABEX_SITE");
        Environment.SetEnvironmentVariable("ELVABEX_SITE", $"http://127.0.0.1:{port}");
        try
        {
            Assert.Null(SiteData.Layers(out var e));
            Assert.Equal(SiteData.Unusual, e);
        }
        finally { Environment.SetEnvironmentVariable("ELVABEX_SITE", site); }
        answer.Wait();
    }

    [Fact]
    public void No_cubes_refuses_the_paid_calls()
    {
        SiteServer.Paid = false;
        AiImage.Enhance(Png, Lot, "sharpen", out var e);
        Assert.Equal(AiImage.NoCubes, e);
        Assert.Equal(Assistant.NoCubes, Assistant.Start("שלום", Assistant.Sonnet, Json.Obj(), null).Error);
    }
}
