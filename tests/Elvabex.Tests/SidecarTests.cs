/*
 * Runs the built sidecar end to end. Each test starts a bridge, either a BridgeServer with a
 * handler or a bare TCP listener. Run then starts the sidecar DLL under dotnet, passing the
 * bridge's loopback port and a token file. It writes JSON-RPC lines to the sidecar's standard
 * input, closes it, and parses each output line. Tests read the answers by position, in the order
 * the requests were sent.
 */
using System.Diagnostics;
using Elvabex.Core;
using Xunit;
using Tag = System.Collections.Generic.Dictionary<string, object>;

namespace Elvabex.Tests;

/// <summary>The built sidecar, run as the assistant CLI runs it, against a BridgeServer in the test.</summary>
public class SidecarTests
{
    /// <summary>The sidecar the build placed beside the plug-in (bin/&lt;config&gt;/mcp), found from this source file.</summary>
    internal static string SidecarDll([System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(source)!);
        while (!File.Exists(Path.Combine(dir!.FullName, "Elvabex.sln"))) dir = dir.Parent;
        // When several build configurations hold a sidecar, the most recently written one is
        // taken; First throws if none was built.
        return Directory.GetFiles(Path.Combine(dir.FullName, "Elvabex.Plugin", "bin"), "Elvabex.Mcp.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
    }

    /// <summary>Starts the sidecar for the bridge and the token, sends the lines, and returns its answers.</summary>
    static List<object> Run(int port, string token, params string[] lines)
    {
        // The token reaches the sidecar through a temporary file named by path, written with a
        // trailing newline.
        var tokenFile = Path.GetTempFileName();
        File.WriteAllText(tokenFile, token + "\n");
        var si = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { SidecarDll(), "--connect", "127.0.0.1:" + port, "--token-file", tokenFile }) si.ArgumentList.Add(a);
        using var p = Process.Start(si)!;
        foreach (var l in lines) p.StandardInput.WriteLine(l);
        // Input is closed before reading, so the sidecar gets end of input and the output loop
        // below can finish.
        p.StandardInput.Close();
        var answers = new List<object>();
        string? line;
        while ((line = p.StandardOutput.ReadLine()) != null) answers.Add(Json.Parse(line));
        // The sidecar must exit within 30 seconds of its output ending.
        Assert.True(p.WaitForExit(30000));
        return answers;
    }

    /// <summary>
    /// The ids 1, 2 and 3 match the three answers the first test expects, in that order.
    /// </summary>
    const string Init = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}";
    const string List = "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}";
    const string Line = "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"create_line\",\"arguments\":{\"start\":[0,0],\"end\":[3,4]}}}";

    [Fact]
    public void ToolCallReachesTheBridgeHandler()
    {
        using var bridge = new BridgeServer((tool, args) =>
        {
            var a = (List<object>)args["start"]; var b = (List<object>)args["end"];
            // JSON numbers arrive as doubles; for start [0,0] and end [3,4], dx is 3 and dy is 4,
            // so the length is 5.
            double dx = (double)b[0] - (double)a[0], dy = (double)b[1] - (double)a[1];
            return Json.Obj("tool", tool, "length", Math.Sqrt(dx * dx + dy * dy));
        });
        var answers = Run(bridge.Port, bridge.Token, Init, List, Line);

        Assert.Equal(3, answers.Count);
        Assert.Equal("elvabex", Json.Str(answers[0], "result", "serverInfo", "name"));
        var names = Json.Arr(answers[1], "result", "tools")!.Select(t => Json.Str(t, "name")).ToList();
        Assert.Contains("create_line", names);
        Assert.Contains("propose_command", names);                       // saved-command tools listed
        // The handler's result comes back as JSON text in the first content item, so it is parsed
        // again.
        var text = Json.Str(Json.Arr(answers[2], "result", "content")![0], "text")!;
        Assert.Equal(5.0, Json.Num(Json.Parse(text), "length"));
        Assert.False(Json.Bool(answers[2], "result", "isError"));
    }

    [Fact]
    public void WrongTokenIsAToolError()
    {
        bool ran = false;
        using var bridge = new BridgeServer((tool, args) => { ran = true; return "drawn"; });
        // The call's answer is answers[1] because the initialize answer comes first.
        var answers = Run(bridge.Port, "not-the-token", Init, Line);

        Assert.True(Json.Bool(answers[1], "result", "isError"));
        // The handler never ran, so the wrong token was turned away before any drawing.
        Assert.False(ran);
    }

    [Fact]
    public void DrawingToolIsNotResentAfterTheBridgeDrops()
    {
        // A bridge that reads each request and drops the connection without answering.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int requests = 0;
        var serve = new Thread(() =>
        {
            try
            {
                while (true)
                {
                    using var c = listener.AcceptTcpClient();
                    // Each connection that sends a line is counted, then closed with no reply;
                    // Stop makes AcceptTcpClient throw, which ends the loop.
                    if (new StreamReader(c.GetStream()).ReadLine() != null) Interlocked.Increment(ref requests);
                }
            }
            catch (System.Net.Sockets.SocketException) { }
        }) { IsBackground = true };
        serve.Start();
        var answers = Run(((System.Net.IPEndPoint)listener.LocalEndpoint).Port, "t", Init, Line);
        listener.Stop();

        Assert.True(Json.Bool(answers[1], "result", "isError"));
        Assert.Contains("not reachable", Json.Str(Json.Arr(answers[1], "result", "content")![0], "text"));
        // A count of exactly one shows the sidecar did not repeat the drawing call after the drop.
        Assert.Equal(1, requests);
    }
}
