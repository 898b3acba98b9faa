/*
 * Drives McpServer one JSON-RPC line at a time through HandleLine and parses each reply back with
 * Json.Parse, so assertions read fields by path. A null reply means nothing was sent back, which
 * is how notifications and responses from the other side are checked. Each test supplies its own
 * tool delegate, so argument checks and the wrapping of results and exceptions are seen apart from
 * any real tool.
 */
using Elvabex.Core;
using Xunit;
using Tag = System.Collections.Generic.Dictionary<string, object>;

namespace Elvabex.Tests;

/// <summary>McpServer's JSON-RPC, one line at a time, with a call delegate made in the test.</summary>
public class McpServerTests
{
    /// <summary>
    /// Gives null when HandleLine sends nothing back, and otherwise the parsed reply, which for a
    /// batch is a list.
    /// </summary>
    static object? Answer(McpServer s, string line)
    {
        var reply = s.HandleLine(line);
        return reply == null ? null : Json.Parse(reply);
    }

    /// <summary>
    /// Without a delegate every tool call answers "ok".
    /// </summary>
    static McpServer Server(Func<string, Tag, object>? call = null) => new(call ?? ((n, a) => "ok"));

    /// <summary>
    /// Builds a tools/call request with id 7; args is inserted as raw JSON text, so it must already
    /// be valid JSON.
    /// </summary>
    static string Call(string tool, string args) =>
        "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + args + "}}";

    [Fact]
    public void Initialize_echoes_a_supported_version_and_offers_its_own_otherwise()
    {
        var s = Server();
        // A version the server supports is echoed back, along with the server name and
        // tools.listChanged false.
        var a = Answer(s, """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2024-11-05"}}""");
        Assert.Equal(1.0, Json.Num(a, "id"));
        Assert.Equal("2024-11-05", Json.Str(a, "result", "protocolVersion"));
        Assert.Equal(McpServer.Name, Json.Str(a, "result", "serverInfo", "name"));
        Assert.False(Json.Bool(a, "result", "capabilities", "tools", "listChanged"));

        // An unknown version is answered with McpServer.ProtocolVersion. initialize alone does not
        // set Initialized; only the notifications/initialized notification does (see the batch
        // test).
        var b = Answer(s, """{"jsonrpc":"2.0","id":2,"method":"initialize","params":{"protocolVersion":"1999-01-01"}}""");
        Assert.Equal(McpServer.ProtocolVersion, Json.Str(b, "result", "protocolVersion"));
        Assert.False(s.Initialized);
    }

    [Fact]
    public void Tools_list_the_base_tools_in_order_and_the_saved_command_ones_only_with_the_flag()
    {
        var s = Server();
        string[] Names() => Json.Arr(Answer(s, """{"jsonrpc":"2.0","id":3,"method":"tools/list"}"""), "result", "tools")!
            .Select(t => Json.Str(t, "name")!).ToArray();
        // SavedCommands is static and shared by every test, so finally resets it to false even
        // when an assertion fails.
        try
        {
            McpServer.SavedCommands = false;
            // Without the flag there are 12 tools in ordinal order, and calling my_commands is
            // refused with -32602.
            var base12 = Names();
            Assert.Equal(12, base12.Length);
            Assert.Equal(base12.OrderBy(n => n, StringComparer.Ordinal), base12);
            Assert.Equal(-32602, Json.Num(Answer(s, Call("my_commands", "{}")), "error", "code"));

            McpServer.SavedCommands = true;
            // With the flag, five tools are appended after the base twelve in this fixed order.
            Assert.Equal(base12.Concat(new[] { "my_commands", "other_file_inspect", "import_blocks", "import_entities", "propose_command" }), Names());
        }
        finally { McpServer.SavedCommands = false; }
    }

    [Fact]
    public void Call_refuses_the_first_missing_required_argument_before_the_delegate()
    {
        var called = false;
        // The request lacks radius, so the delegate is never reached, and the error names the tool
        // and the missing argument in backticks.
        var a = Answer(Server((n, x) => called = true), Call("create_circle", """{"center":[0,0]}"""));
        Assert.False(called);
        Assert.Equal(7.0, Json.Num(a, "id"));
        Assert.Equal(-32602, Json.Num(a, "error", "code"));
        Assert.Equal("`create_circle` needs `radius`", Json.Str(a, "error", "message"));
    }

    [Fact]
    public void Call_wraps_the_result_as_text_and_a_failure_as_isError_text()
    {
        // The delegate's object is serialised to JSON into content[0].text; radius 2 arrives as
        // the number 2.
        var ok = Answer(Server((n, x) => Json.Obj("tool", n, "r", x["radius"])), Call("create_circle", """{"center":[0,0],"radius":2}"""));
        Assert.Equal("""{"tool":"create_circle","r":2}""", Json.Str(Json.Arr(ok, "result", "content")![0], "text"));
        Assert.False(Json.Bool(ok, "result", "isError"));

        // A ToolFailed message is sent as it stands with isError true; any other exception is
        // shown as its type name, a colon and its message.
        var failed = Answer(Server((n, x) => throw new ToolFailed("layer is locked")), Call("get_layers", "{}"));
        Assert.True(Json.Bool(failed, "result", "isError"));
        Assert.Equal("layer is locked", Json.Str(Json.Arr(failed, "result", "content")![0], "text"));

        var crashed = Answer(Server((n, x) => throw new InvalidOperationException("boom")), Call("get_layers", "{}"));
        Assert.Equal("InvalidOperationException: boom", Json.Str(Json.Arr(crashed, "result", "content")![0], "text"));
    }

    [Fact]
    public void A_batch_answers_its_requests_only()
    {
        var s = Server();
        // A batch of one request and one notification gets a list with a single reply, and the
        // notification still sets Initialized.
        var a = Assert.IsType<List<object>>(Answer(s,
            """[{"jsonrpc":"2.0","id":1,"method":"ping"},{"jsonrpc":"2.0","method":"notifications/initialized"}]"""));
        Assert.Single(a);
        Assert.Equal(1.0, Json.Num(a[0], "id"));
        Assert.True(s.Initialized);

        // A batch of notifications only gets no reply at all, while an empty batch is an invalid
        // request, -32600.
        Assert.Null(s.HandleLine("""[{"jsonrpc":"2.0","method":"notifications/cancelled"}]"""));
        Assert.Equal(-32600, Json.Num(Answer(s, "[]"), "error", "code"));
    }

    [Fact]
    public void A_line_that_does_not_parse_gets_a_parse_error_with_a_null_id()
    {
        // Truncated JSON gets -32700, with an id key present but null, since no id could be read.
        var a = Answer(Server(), """{"jsonrpc":"2.0","id":1,""");
        Assert.Equal(-32700, Json.Num(a, "error", "code"));
        Assert.True(((Tag)a!).ContainsKey("id"));
        Assert.Null(((Tag)a)["id"]);
    }

    [Fact]
    public void A_null_id_is_a_request_and_a_missing_id_a_notification()
    {
        var s = Server();
        // An explicit null id still counts as a request and gets a result with id null.
        var a = Answer(s, """{"jsonrpc":"2.0","id":null,"method":"ping"}""");
        Assert.True(((Tag)a!).ContainsKey("id"));
        Assert.Null(((Tag)a)["id"]);
        Assert.NotNull(Json.Get(a, "result"));

        // Without an id nothing is answered, even for an unknown method. A string id with an
        // unknown method gets -32601. A message carrying result and no method is a response and
        // gets no reply.
        Assert.Null(s.HandleLine("""{"jsonrpc":"2.0","method":"ping"}"""));
        Assert.Null(s.HandleLine("""{"jsonrpc":"2.0","method":"no/such"}"""));
        Assert.Equal(-32601, Json.Num(Answer(s, """{"jsonrpc":"2.0","id":"x","method":"no/such"}"""), "error", "code"));
        Assert.Null(s.HandleLine("""{"jsonrpc":"2.0","id":5,"result":{}}"""));   // a response from the other side
    }
}
