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

    /// <summary>Answers one request on a loopback port with the bytes given, while ask runs with its address.</summary>
    public static T Serve<T>(byte[] body, Func<string, T> ask)
    {
        int port = SiteFixture.FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var answer = Task.Run(() =>
        {
            var c = http.GetContext();
            c.Response.OutputStream.Write(body);
            c.Response.Close();
        });
        var v = ask($"http://127.0.0.1:{port}");
        answer.Wait();
        return v;
    }

    public void Dispose()
    {
        R3.SignOut();
        SiteServer.Stop();
    }
}

/// <summary>The site's calls that no job's test makes, against the stand-in, and the error paths of SiteData.Ask and R3.Call
/// (the other clients run in their jobs' tests; a signed-out call in StartupTests, the site's own error text in ImportTests).</summary>
public class SiteTests : IClassFixture<SiteFixture>
{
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
    public void Locate_finds_the_address()
    {
        Assert.Equal(new double[] { 180075, 665020 }, SiteData.Locate("הרצל 12 תל אביב", out var e)?.Point);
    }

    [Fact]
    public void Plans_test_the_parcel()
    {
        var atParcel = SiteData.Plans(null, 6216, 47, false, out var e)!.Plans.Select(p => p.Number);
        Assert.Equal(new[] { "502-0123456", "תמא 38" }, atParcel);
    }

    // ----- the error paths ---------------------------------------------------------------------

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
        var site = Environment.GetEnvironmentVariable("ELVABEX_SITE");
        string? e = null;
        try
        {
            Assert.Null(SiteFixture.Serve("{\"ok\":true,\"sources\":[{\"id\":\"x\"}]}"u8.ToArray(), odd =>
            {
                Environment.SetEnvironmentVariable("ELVABEX_SITE", odd);
                return SiteData.Layers(out e);
            }));
            Assert.Equal(SiteData.Unusual, e);
        }
        finally { Environment.SetEnvironmentVariable("ELVABEX_SITE", site); }
    }
}
