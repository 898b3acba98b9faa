/*
 * Checks how LocalAi builds each provider's command line and config, and how it parses each CLI's
 * output, without starting any process. Build fixes the sidecar executable, port, token file and
 * work folder, so each provider's arguments can be compared as a single string. Line shortens the
 * brief prefix to BRIEF in that string. The parser tests feed raw output lines and compare two
 * things: the returned error string, and the AiEvent list rendered through ToString.
 */
using Elvabex.Core;
using Xunit;

namespace Elvabex.Tests;

/// <summary>LocalAi's pure parts: each CLI's command line and config, and the parsers of its output.</summary>
public class LocalAiTests
{
    /// <summary>
    /// These three paths appear literally in the expected argument lines and in the sidecar config,
    /// so changing one means changing every expected string below.
    /// </summary>
    const string Exe = "/opt/x/Elvabex.Mcp.exe", Token = "/tmp/tok", Work = "/tmp/work";

    static Launch Build(Provider p, int turns, string? conversation = null, string model = "haiku") =>
        LocalAi.Build(p, "draw", turns, conversation, model, Exe, 4711, Token, Work);

    /// <summary>The arguments on one line, the brief written as BRIEF.</summary>
    static string Line(Launch l) => string.Join(" ", l.Args).Replace(LocalAi.Brief + "\n\n", "BRIEF ");

    /// <summary>
    /// Asserts that the provider writes its config under Work, and that the mcpServers entry named
    /// LocalAi.Server runs Exe with --connect to the local port and --token-file.
    /// </summary>
    static void SidecarConfig(Launch l, string file)
    {
        Assert.Equal(Path.Combine(Work, file), l.ConfigPath);
        var server = Json.Get(Json.Parse(l.ConfigJson), "mcpServers", LocalAi.Server);
        Assert.Equal(Exe, Json.Str(server, "command"));
        Assert.Equal(new object[] { "--connect", "127.0.0.1:4711", "--token-file", Token }, Json.Arr(server, "args"));
    }

    [Fact]
    public void Claude_reads_the_config_file_and_the_message_from_stdin()
    {
        // On turn 0 the brief goes ahead of the message on Stdin; the config file path is the last
        // option.
        var first = Build(Provider.Claude, 0);
        SidecarConfig(first, "mcp.json");
        Assert.Equal("-p --output-format stream-json --verbose --strict-mcp-config --allowedTools mcp__elvabex --model sonnet --mcp-config /tmp/work/mcp.json", Line(first));
        Assert.Equal(LocalAi.Brief + "\n\ndraw", first.Stdin);

        // From turn 2 the chosen model is passed through, --continue is appended, and Stdin
        // carries only the message.
        var later = Build(Provider.Claude, 2, model: "opus");
        Assert.EndsWith("--model opus --mcp-config /tmp/work/mcp.json --continue", Line(later));
        Assert.Equal("draw", later.Stdin);
    }

    [Fact]
    public void Codex_carries_the_sidecar_in_config_overrides_and_resumes_the_last_session()
    {
        // There is no config file: the sidecar's command and args travel as -c overrides in
        // TOML-like quoting, and the final "-" goes with the prompt on Stdin.
        var first = Build(Provider.Codex, 0);
        Assert.Null(first.ConfigPath);
        Assert.Equal("exec -c model_reasoning_effort=\"medium\" --json --skip-git-repo-check -c mcp_servers.elvabex.default_tools_approval_mode=\"approve\""
            + " -c mcp_servers.elvabex.command='/opt/x/Elvabex.Mcp.exe' -c mcp_servers.elvabex.args=['--connect','127.0.0.1:4711','--token-file','/tmp/tok'] -",
            Line(first));
        Assert.Equal(LocalAi.Brief + "\n\ndraw", first.Stdin);

        // A later turn inserts "resume --last" after exec but still sends the brief, so Stdin is
        // the same as on turn 0.
        var later = Build(Provider.Codex, 1);
        Assert.StartsWith("exec resume --last -c ", Line(later));
        Assert.Equal(first.Stdin, later.Stdin);
    }

    [Fact]
    public void Agy_sends_the_brief_until_a_conversation_is_known()
    {
        // The message is an argument after -p, so Line shows BRIEF; once a conversation id is
        // given, --conversation is added and the brief is dropped.
        var first = Build(Provider.Agy, 0);
        Assert.Null(first.ConfigPath);
        Assert.Equal("--output-format stream-json --effort medium --print-timeout 900s -p BRIEF draw", Line(first));
        Assert.Equal("--output-format stream-json --effort medium --print-timeout 900s --conversation c-1 -p draw", Line(Build(Provider.Agy, 1, "c-1")));
    }

    [Fact]
    public void Grok_finds_the_sidecar_through_mcp_json_in_its_work_folder()
    {
        // The sidecar is declared in .mcp.json inside the work folder, which --cwd points at; a
        // known session id is added with -s and the brief is dropped.
        var first = Build(Provider.Grok, 0);
        SidecarConfig(first, ".mcp.json");
        Assert.Equal("--no-auto-update -p BRIEF draw --output-format json --cwd /tmp/work", Line(first));
        Assert.Equal("--no-auto-update -p draw --output-format json --cwd /tmp/work -s s-9", Line(Build(Provider.Grok, 1, "s-9")));
    }

    [Fact]
    public void The_server_assistant_is_no_local_provider()
    {
        // Provider.Elvabex has no command line, and Build rejects it with ArgumentException.
        Assert.Throws<ArgumentException>(() => Build(Provider.Elvabex, 0));
    }

    [Theory]
    [InlineData(" Grok\n", Provider.Grok)]
    [InlineData("9", Provider.Elvabex)]
    [InlineData(null, Provider.Elvabex)]
    public void Parse_reads_the_choice_file_and_falls_back_to_elvabex(string? text, Provider expected)
    {
        // " Grok\n" is read after trimming; "9" and null both fall back to Provider.Elvabex, and
        // the ! only silences the nullable warning.
        Assert.Equal(expected, LocalAi.Parse(text!));
    }

    /// <summary>
    /// Events are compared by their ToString form, such as "Text: Done".
    /// </summary>
    static string[] Texts(List<AiEvent> ev) => ev.Select(e => e.ToString()).ToArray();

    [Fact]
    public void ClaudeLine_shows_text_blocks_and_returns_api_and_result_errors()
    {
        // Only text blocks become events, trimmed and with ** removed; tool_use blocks are
        // skipped. A text starting "API Error" is returned instead of added. A result with
        // is_error returns its result text. Non-JSON returns null, which is why the list holds one
        // event at the end.
        var ev = new List<AiEvent>();
        Assert.Null(LocalAi.ClaudeLine("""{"type":"assistant","message":{"content":[{"type":"tool_use"},{"type":"text","text":" **Done** "}]}}""", ev));
        Assert.Equal("API Error: 529", LocalAi.ClaudeLine("""{"type":"assistant","message":{"content":[{"type":"text","text":"API Error: 529 "}]}}""", ev));
        Assert.Equal("limit", LocalAi.ClaudeLine("""{"type":"result","is_error":true,"result":"limit"}""", ev));
        Assert.Null(LocalAi.ClaudeLine("""{"type":"result","is_error":false,"result":"fine"}""", ev));
        Assert.Null(LocalAi.ClaudeLine("not json", ev));
        Assert.Equal(new[] { "Text: Done" }, Texts(ev));
    }

    [Fact]
    public void CodexLine_turns_messages_tool_errors_and_failed_turns_into_events()
    {
        // Return values are ignored here. agent_message becomes a Text event with markdown
        // stripped; an mcp_tool_call with an error and a failed turn become Error events. A tool
        // call with a result and turn.started add nothing.
        var ev = new List<AiEvent>();
        foreach (var line in new[] {
            """{"type":"item.completed","item":{"type":"agent_message","text":"**Drawn**"}}""",
            """{"type":"item.completed","item":{"type":"mcp_tool_call","error":{"message":"no bridge"}}}""",
            """{"type":"item.completed","item":{"type":"mcp_tool_call","result":{}}}""",
            """{"type":"turn.failed","error":{"message":"quota"}}""",
            """{"type":"turn.started"}""" })
            LocalAi.CodexLine(line, ev);
        Assert.Equal(new[] { "Text: Drawn", "Error: no bridge", "Error: quota" }, Texts(ev));
    }

    [Fact]
    public void AgyLine_collects_deltas_until_done_and_reports_denied_tools_and_failed_runs()
    {
        // reply collects text deltas by ref across calls. At state DONE the joined text becomes
        // one Text event with backticks removed, and reply is reset to "". init gives a
        // Conversation event, and a tool step in state ERROR gives an Error event.
        var ev = new List<AiEvent>();
        var reply = "";
        foreach (var line in new[] {
            """{"event":"init","conversation_id":"c-7"}""",
            """{"event":"step_update","step_update":{"step_type":"agent_response","text_delta":"Drew `3` "}}""",
            """{"event":"step_update","step_update":{"step_type":"agent_response","text_delta":"lines","state":"DONE"}}""",
            """{"event":"step_update","step_update":{"step_type":"tool","tool_name":"call_mcp_tool","state":"ERROR","tool_info":{"parameters":{"ServerName":"elvabex"},"error":{"message":"locked"}}}}""" })
            Assert.Null(LocalAi.AgyLine(line, ev, ref reply));
        Assert.Equal(new[] { "Conversation: c-7", "Text: Drew 3 lines", "Error: locked" }, Texts(ev));
        Assert.Equal("", reply);

        // A SUCCESS result with denied actions returns a message containing AgyRule, FAILED
        // returns "FAILED " plus the error message, and a plain SUCCESS returns null.
        Assert.Contains(LocalAi.AgyRule, LocalAi.AgyLine("""{"event":"result","result":{"status":"SUCCESS","denied_actions":[{}]}}""", ev, ref reply));
        Assert.Equal("FAILED quota", LocalAi.AgyLine("""{"event":"result","result":{"status":"FAILED","error":{"message":"quota"}}}""", ev, ref reply));
        Assert.Null(LocalAi.AgyLine("""{"event":"result","result":{"status":"SUCCESS"}}""", ev, ref reply));
    }

    [Theory]
    [InlineData("plain words", null, "Text: plain words")]
    [InlineData("log line\n{\"result\":\"**Ok**\"}", null, "Text: Ok")]
    [InlineData("""{"error":"bad key"}""", "bad key", null)]
    [InlineData("""{"error":{"message":"expired"}}""", "expired", null)]
    [InlineData("""{"is_error":true,"result":"quota"}""", "quota", null)]
    [InlineData("   ", null, null)]
    public void GrokOutput_reads_one_object_or_plain_text(string output, string? error, string? text)
    {
        // Output that is not JSON is shown as text. A log line before the JSON object is skipped.
        // An error may be a string, an object with a message, or is_error with its result. Blank
        // output gives neither an error nor an event.
        var ev = new List<AiEvent>();
        Assert.Equal(error, LocalAi.GrokOutput(output, ev));
        Assert.Equal(text == null ? Array.Empty<string>() : new[] { text }, Texts(ev));
    }
}
