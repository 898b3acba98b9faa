/*
 * Runs a locally installed assistant (Claude, Codex, Grok or Agy) from the drawing program. Each
 * provider has a state (checking, missing, signed out, installing, signing in, ready, failed) held
 * in dictionaries. Slow work such as detection, installation, sign-in and the request itself runs
 * on background threads, and results return to the UI thread through Ui. RenderChip rebuilds the
 * status panel from that state after every change. Send reads the drawing on the UI thread and
 * hands off to Run, which starts the assistant, streams its output to the pane and cleans up
 * afterwards. While a request runs, Tool answers the assistant's bridge calls by marshalling each
 * one onto the UI thread through Main.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin;

/// The assistant that runs on the person's own computer, with their own account. The installer, its terms and
/// the sign-in are the makers'. Installs only for this person (no administrator), says so first, and offers Git
/// when Claude needs it.
internal static class AiLocal
{
    /// <summary>
    /// Checking, Installing and SigningIn are the busy states: Check ignores a provider in one of
    /// them, and RenderChip hides the re-check button. AgyWindow means the person is expected to
    /// finish signing in inside agy's own window.
    /// </summary>
    enum St { Unknown, Checking, Missing, Installing, SignedOut, SigningIn, AgyWindow, Ready, Failed }

    /// <summary>
    /// Ui posts through this pane's Dispatcher and silently drops work while it is null. Install,
    /// SignIn and Run also call Pane.Say directly.
    /// </summary>
    internal static AiPane Pane;               // set by AiPane
    /// <summary>
    /// The panel RenderChip rebuilds from scratch; while it is null nothing is rendered.
    /// </summary>
    internal static StackPanel Chip;
    /// <summary>
    /// These dictionaries are read and written on the UI thread; background threads reach them only
    /// from inside Ui callbacks.
    /// </summary>
    static readonly Dictionary<Provider, St> state = new();
    /// <summary>
    /// The last detection result per provider; RenderChip reads its Email, and SignIn reads its
    /// Plan.
    /// </summary>
    static readonly Dictionary<Provider, ToolStatus> found = new();
    static readonly Dictionary<Provider, string> progress = new();   // last line the installer printed
    static readonly Dictionary<Provider, string> failure = new();    // why, in words the person understands

    /// <summary>
    /// Created on the first Run and kept for the session, so Port and Token stay the same across
    /// requests; each run writes the token to a new file.
    /// </summary>
    static BridgeServer bridge;
    /// <summary>
    /// The process of the request now running, or null between requests; Stop reads it from another
    /// thread.
    /// </summary>
    static Process job;
    /// <summary>
    /// The drawing that was active when Send ran; Tool refuses to act on any other drawing.
    /// </summary>
    static Document doc;
    /// <summary>
    /// The number of successful runs in this conversation, passed to LocalAi.Build; NewConversation
    /// resets it to zero.
    /// </summary>
    static int turns;
    /// <summary>
    /// The conversation id passed to Build. Send creates it for Grok, and a Conversation event from
    /// the output can replace it.
    /// </summary>
    static string conversation;
    /// <summary>
    /// Makes the cleanup in Opened run once per process.
    /// </summary>
    static bool cleaned;
    // Read from the bridge's threads too.
    internal static volatile bool Running;
    /// <summary>
    /// Covers the gap before job is assigned: a Stop pressed then is acted on in Run right after
    /// the process starts.
    /// </summary>
    static volatile bool stopAsked;

    /// Which assistant the panel should use. Unset means Claude.
    public static Provider Current
    {
        get
        {
            // A missing file, a stored Provider.Elvabex or any read or parse error all read as
            // Claude.
            try { var p = File.Exists(LocalAi.ChoiceFile) ? LocalAi.Parse(File.ReadAllText(LocalAi.ChoiceFile)) : Provider.Elvabex; return p == Provider.Elvabex ? Provider.Claude : p; }
            catch { return Provider.Claude; }
        }
        set
        {
            // The data folder may not exist yet. A failed write is only logged, so the next read
            // falls back as above.
            try { Directory.CreateDirectory(Folders.Data); File.WriteAllText(LocalAi.ChoiceFile, value.ToString()); }
            catch (Exception e) { Log.Write("ai-local: choice " + e.Message); }
        }
    }

    /// <summary>
    /// A provider that has never been checked reads as Unknown.
    /// </summary>
    static St Of(Provider p) => state.TryGetValue(p, out var s) ? s : St.Unknown;

    /// <summary>
    /// Queues the action without waiting for it and returns at once.
    /// </summary>
    static void Ui(Action a) => Pane?.Dispatcher.BeginInvoke(a);

    /// The window has been opened. Look at the machine once; going back to a tab does not look again.
    public static void Opened()
    {
        if (!cleaned)
        {
            // Set before the thread starts, so a second Opened during cleanup does not start
            // another cleanup.
            cleaned = true; // once per session: leftovers of an earlier agy request
            new Thread(() =>
            {
                // The two removals sit in separate try blocks, so a failure removing the settings
                // rule still lets the mcp entry removal run.
                try { LocalAi.RemoveAgyRule(LocalAi.AgySettings); } catch (Exception e) { Log.Write("ai-local: stale agy rule " + e.Message); }
                try
                {
                    // When agy is not found there is no entry to remove.
                    var g = Spawn.Find(LocalAi.Program(Provider.Agy));
                    if (g != null) Spawn.Run(g, new List<string> { "mcp", "remove", "elvabex" }, 30000);
                }
                catch (Exception e) { Log.Write("ai-local: stale agy entry " + e.Message); }
            }) { IsBackground = true, Name = "elvabex-agy-cleanup" }.Start();
        }
        // The machine is examined only while the provider is still Unknown; after that the chip is
        // redrawn from cached state.
        if (Current != Provider.Elvabex && Of(Current) == St.Unknown) Check(Current);
        else RenderChip();
    }

    /// Choosing a tool means asking NOW: whether it is there, whether they are signed in, offering the install.
    /// Waiting for the drawer to be reopened would be waiting for the person to discover there is nothing to do.
    public static void Chosen(Provider p)
    {
        // The choice is saved first. Then the turn count and the id are reset, because they belong
        // to the previous conversation.
        Current = p;
        NewConversation();
        if (p != Provider.Elvabex) Check(p);
        else RenderChip();
    }

    /// A new conversation starts again from the first turn.
    public static void NewConversation()
    {
        turns = 0;
        conversation = null;
    }

    public static void Check(Provider p)
    {
        if (p == Provider.Elvabex) return;
        var s0 = Of(p);
        // Starting a second detection during one of these states would race it to write the state,
        // so the call returns instead.
        if (s0 is St.Checking or St.Installing or St.SigningIn) return;
        // Set on the caller's thread before the thread starts, so the chip immediately shows the
        // checking text.
        state[p] = St.Checking;
        RenderChip();
        new Thread(() =>
        {
            var s = LocalAi.Detect(p); // can take a while, so off the UI thread
            Log.Write("ai-local: detect " + p + (s.Installed ? " installed " + (s.Version ?? "?") + (s.SignedIn ? ", signed in" : ", not signed in") : " missing"));
            Ui(() =>
            {
                found[p] = s;
                // State changes only if it is still Checking; if an install or sign-in started
                // meanwhile, found is updated but that flow keeps control. Example: installed but
                // not signed in gives SignedOut.
                if (Of(p) == St.Checking) state[p] = !s.Installed ? St.Missing : s.SignedIn ? St.Ready : St.SignedOut;
                RenderChip();
            });
        }) { IsBackground = true, Name = "elvabex-ai-detect" }.Start();
    }

    /// Everything the person needs next: install: sign in: ready.
    public static void RenderChip()
    {
        if (Chip == null) return;
        // Safe to call from any thread: off the UI thread, the method re-posts itself and returns.
        if (!Chip.Dispatcher.CheckAccess()) { Ui(RenderChip); return; }
        // Every render starts empty, so buttons added elsewhere (the Git button from Run)
        // disappear on the next render.
        Chip.Children.Clear();
        var p = Current;
        if (p == Provider.Elvabex) { Chip.Visibility = Visibility.Collapsed; return; }
        var s = Of(p);
        // st stays null until a detection for this provider has finished.
        found.TryGetValue(p, out var st);
        Chip.Visibility = Visibility.Visible;

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
        Chip.Children.Add(text);

        var inst = LocalAi.Installer(p);
        var maker = inst.Maker;
        var who = LocalAi.Short(p);

        switch (s)
        {
            case St.Unknown or St.Checking:
                text.Text = "בודק אם " + who + " מותקן…";
                break;
            case St.Ready:
                text.Text = "מחובר ל-" + who + (st?.Email != null ? " · " + st.Email : "") + ". הבקשה רצה במנוי שלכם, בלי קיובים.";
                break;
            case St.SignedOut:
                text.Text = who + " מותקן, אבל לא מחובר.";
                Chip.Children.Add(Act("התחברות", () => SignIn(p), primary: true));
                break;
            case St.Missing:
                text.Text = who + " לא מותקן במחשב.";
                // Where it comes from, whose terms apply, that it lands for this person only: said once, where the
                // button is, not buried in the terms page.
                var why = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 4) };
                why.Inlines.Add("יותקן הכלי של " + maker + " מהאתר שלהם, למשתמש הזה בלבד (בלי הרשאות מנהל), בתנאים שלהם (");
                var terms = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("התנאים")) { };
                terms.Click += (_, _) => Browse(inst.Terms);
                why.Inlines.Add(terms);
                why.Inlines.Add(").");
                Chip.Children.Add(why);
                Chip.Children.Add(Act("התקנה בלחיצה", () => Install(p), primary: true));
                break;
            case St.Installing:
                text.Text = "מתקין את " + who + "… (עד כמה דקות)";
                // progress is null from the start of Install until the installer prints its first
                // non-blank line.
                if (progress.TryGetValue(p, out var last) && last != null)
                {
                    // Installer output is shown left to right, cut to 80 characters.
                    var line = new TextBlock { Text = Cut(last, 80), FontSize = 11, FlowDirection = FlowDirection.LeftToRight, FontFamily = Theme.Mono };
                    line.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
                    Chip.Children.Add(line);
                }
                break;
            case St.SigningIn:
                text.Text = "נפתח דפדפן להתחברות ל-" + who + ". מתחברים שם וחוזרים לכאן (עד 5 דקות).";
                break;
            case St.AgyWindow:
                text.Text = "ההתחברות לגוגל נעשית בחלון קטן שנפתח פעם אחת (Antigravity, הכלי של גוגל): בוחרים שם \"Sign in with Google\", מתחברים בדפדפן ומדביקים את הקוד בחלון. אחר כך סוגרים אותו והעוזר מוכן.";
                Chip.Children.Add(Act("פתיחת חלון ההתחברות", AgyWindow, primary: true));
                break;
            case St.Failed:
                // Uses the text Install, SignIn or AgyWindow stored; when none exists, a generic
                // message is shown.
                text.Text = failure.TryGetValue(p, out var storedText) && storedText != null ? storedText : "משהו לא הצליח.";
                text.SetResourceReference(TextBlock.ForegroundProperty, "Error");
                var row = new WrapPanel();
                row.Children.Add(Act("לנסות שוב", () => { state[p] = St.Unknown; Check(p); }));
                row.Children.Add(Act("איך מתקינים או מתחברים בעצמי", () => Browse(inst.Manual)));
                Chip.Children.Add(row);
                break;
        }

        // The re-check button appears in every state that has no background work running.
        if (s != St.Checking && s != St.Installing && s != St.SigningIn)
            Chip.Children.Add(Act("בדיקה מחדש", () => { state[p] = St.Unknown; Check(p); }));
    }

    static Button Act(string text, Action a, bool primary = false)
    {
        // A primary button takes the theme's "Primary" style; the action runs on the UI thread
        // when clicked.
        var b = new Button
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 8, 0),
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
            FontSize = 12,
        };
        if (primary) Theme.Styled(b, "Primary");
        b.Click += (_, _) => a();
        return b;
    }

    static void Browse(string url)
    {
        // Only https addresses are opened; null or any other scheme is ignored without a message.
        // UseShellExecute passes the address to the default browser.
        if (url == null || !url.StartsWith("https://", StringComparison.Ordinal)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("ai-local: browser " + e.Message); }
    }

    /// The installer, straight from its maker's page, into a folder that is this person's alone. Nothing here
    /// runs as administrator or asks for a password.
    static void Install(Provider p)
    {
        // Guards against a second click while the first install is still running.
        if (Of(p) == St.Installing) return;
        state[p] = St.Installing;
        // Clears the previous output line so old text does not appear under the new install.
        progress[p] = null;
        RenderChip();
        new Thread(() =>
        {
            string why = null;
            var inst = LocalAi.Installer(p);
            try
            {
                // At most two attempts. The second runs only when the failure is classified as
                // Locked; success and every other failure leave the loop.
                for (var attempt = 0; attempt < 2; attempt++) // a second try when a file was held open
                {
                    Log.Write("ai-local: install " + p + " from " + inst.Url + (attempt > 0 ? " (retry)" : ""));
                    // Runs for up to five minutes. Each non-blank line is trimmed and posted to
                    // the UI thread, which stores it and redraws the chip.
                    var (n, log) = Spawn.Run(LocalAi.PowerShell, LocalAi.InstallArgs(inst), 300000, inst.Env,
                        progress: l => { if (l.Trim().Length > 0) Ui(() => { AiLocal.progress[p] = l.Trim(); RenderChip(); }); });
                    var exe = Spawn.Find(LocalAi.Program(p));
                    // Success needs three things: installer exit 0, the program found, and
                    // "--version" exiting 0 within 10 s. v is -1 when the program is missing.
                    var (v, _) = exe == null ? (-1, "") : Spawn.Run(exe, new[] { "--version" }, 10000);
                    Log.Write("ai-local: install " + p + " exit " + n + ", exe " + (exe ?? "not found") + ", version exit " + v + " | " + Tail(log, 600));
                    if (n == 0 && exe != null && v == 0) { why = null; break; }
                    // A positive exit code is classified by LocalAi.Problem from the code and the
                    // log; any other code counts as Network. Example: n = 0 with no program found
                    // gives the "finished but not found" text and stops the loop.
                    var issue = n > 0 ? LocalAi.Problem(n, log) : LocalAi.InstallProblem.Network;
                    why = n == 0
                        ? "ההתקנה הסתיימה, אבל " + LocalAi.Short(p) + " לא נמצא במחשב. נסו שוב, או התקינו לפי ההוראות."
                        : LocalAi.ProblemText(p, issue);
                    if (issue != LocalAi.InstallProblem.Locked) break;
                }
            }
            catch (Exception e) { why = "ההתקנה לא הצליחה: " + e.Message; Log.Write("ai-local: install " + p + " " + e); }
            Ui(() =>
            {
                if (why != null) { state[p] = St.Failed; failure[p] = why; RenderChip(); return; }
                Pane.Say(LocalAi.Short(p) + " הותקן. עכשיו מתחברים.", false);
                // After success, the chip shows checking again. The fresh detection sets state
                // directly, and SignedOut leads straight into SignIn.
                state[p] = St.Checking; RenderChip(); // straight on to the next step, signing in
                new Thread(() =>
                {
                    var s = LocalAi.Detect(p);
                    Ui(() => { found[p] = s; state[p] = !s.Installed ? St.Missing : s.SignedIn ? St.Ready : St.SignedOut; RenderChip(); if (state[p] == St.SignedOut) SignIn(p); });
                }) { IsBackground = true }.Start();
            });
        }) { IsBackground = true, Name = "elvabex-ai-install" }.Start();
    }

    /// <summary>
    /// Runs on the UI thread, from the sign-in button or from Install's follow-up.
    /// </summary>
    static void SignIn(Provider p)
    {
        var exe = Spawn.Find(LocalAi.Program(p));
        // The program has gone since the last check, so the chip offers installation again.
        if (exe == null) { state[p] = St.Missing; RenderChip(); return; }
        // Agy signs in through its own window.
        if (p == Provider.Agy) { state[p] = St.AgyWindow; RenderChip(); return; }
        state[p] = St.SigningIn; RenderChip();
        new Thread(() =>
        {
            // -2 stays when login throws before returning an exit code.
            int n = -2;
            ToolStatus s = null;
            // Login runs without a console for up to five minutes; a fresh detection afterwards
            // decides whether it worked.
            try { (n, _) = Spawn.Run(exe, LocalAi.Login(p), 300000, interactive: false); Log.Write("ai-local: sign-in " + p + " exit " + n); s = LocalAi.Detect(p); }
            catch (Exception e) { Log.Write("ai-local: sign-in " + p + " " + e.GetType().Name + " " + e.Message); }
            // Success needs detection to report signed in; for Grok, login must also exit 0. An
            // exception leaves s null and so fails.
            var ok = s != null && s.SignedIn && (p != Provider.Grok || n == 0);
            Ui(() =>
            {
                if (s != null) found[p] = s;
                if (!ok) { state[p] = St.Failed; failure[p] = "ההתחברות לא הושלמה. נסו שוב, או התחברו בעצמכם לפי ההוראות."; RenderChip(); return; }
                state[p] = St.Ready;
                RenderChip();
                // A "free" plan in any letter case still marks the provider Ready, but the pane
                // shows the message as an error.
                if (string.Equals(s.Plan, "free", StringComparison.OrdinalIgnoreCase))
                    Pane.Say("החשבון מחובר, אבל אין בו מנוי שכולל את Claude Code (" + s.Plan + ").", true);
                else Pane.Say("מחוברים ל-" + LocalAi.Short(p) + (s.Email != null ? " (" + s.Email + ")" : "") + ". אפשר לכתוב בקשה.", false);
            });
        }) { IsBackground = true, Name = "elvabex-ai-signin" }.Start();
    }

    /// Agy's sign-in, its own way: the maker's app, started in a temporary folder rather than this drawing's,
    /// then waiting for the person to finish signing in there.
    static void AgyWindow()
    {
        var exe = Spawn.Find(LocalAi.Program(Provider.Agy));
        if (exe == null) return;
        // The temporary folder is the working directory, so agy does not start in the drawing's
        // folder.
        try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetTempPath() }); }
        catch (Exception e) { Log.Write("ai-local: agy window " + e.Message); return; }
        new Thread(() =>
        {
            // Polls every 5 s, 60 times, for 300 s in all; the first signed-in result ends the
            // wait.
            for (var i = 0; i < 60; i++) // up to five minutes
            {
                Thread.Sleep(5000);
                var s = LocalAi.Detect(Provider.Agy);
                if (s.SignedIn)
                {
                    Ui(() =>
                    {
                        found[Provider.Agy] = s;
                        state[Provider.Agy] = St.Ready;
                        RenderChip();
                        Pane.Say("מחוברים לגוגל. אפשר לכתוב בקשה.", false);
                    });
                    return;
                }
            }
            // Reached only when all 60 polls found no sign-in.
            Ui(() => { state[Provider.Agy] = St.Failed; failure[Provider.Agy] = "ההתחברות לא הושלמה. נסו שוב, או התחברו בעצמכם לפי ההוראות."; RenderChip(); });
        }) { IsBackground = true, Name = "elvabex-agy-wait" }.Start();
    }

    /// Claude Code runs natively on Windows but executes shell commands under Git Bash. Git comes through winget
    /// when it is there, otherwise from its download page.
    static void InstallGit()
    {
        // With winget present, Git installs through LocalAi.GitInstall for up to ten minutes;
        // without it, only the download page opens.
        var winget = Spawn.Find("winget");
        if (winget == null)
        {
            Browse("https://git-scm.com/download/win");
            return;
        }
        Pane.Say("מתקין את Git for Windows… (עד כמה דקות)", false);
        new Thread(() =>
        {
            var (n, log) = Spawn.Run(winget, LocalAi.GitInstall, 600000);
            Log.Write("ai-local: git install exit " + n + " | " + Tail(log, 400));
            // Asks the person to send again, because the request that needed Git has already
            // ended.
            Ui(() => Pane.Say(n == 0 ? "Git הותקן. שלחו את הבקשה שוב." : "ההתקנה של Git לא הצליחה. אפשר להתקין מ-git-scm.com/download/win.", n != 0));
        }) { IsBackground = true, Name = "elvabex-git-install" }.Start();
    }

    // The bridge: tool calls act only on the drawing that was open when the request was sent.

    static string McpExe() => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(AiLocal).Assembly.Location), "..", "mcp", "Elvabex.Mcp.exe"));

    /// <summary>
    /// Runs on the UI thread. Returns false without starting when a request is running, the program
    /// or bridge executable is missing, no drawing is open, or the drawing cannot be read. True
    /// means Run has started and will call Pane.Idle when done.
    /// </summary>
    public static bool Send(Provider p, string text, string model)
    {
        // Running is cleared only in Run's finally block.
        if (Running) return false;
        var program = Spawn.Find(LocalAi.Program(p));
        if (program == null) { state[p] = St.Missing; RenderChip(); Pane.Say(LocalAi.Short(p) + " לא מותקן. אפשר להתקין אותו בלחיצה למעלה.", true); return false; }
        if (!File.Exists(McpExe()))
        {
            Pane.Say("חסר הקובץ " + McpExe() + ". התקינו את התוסף מחדש.", true); return false;
        }
        // Remembered here so Tool can later reject calls made while another drawing is active.
        doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { Pane.Say("אין שרטוט פתוח.", true); return false; }

        Dictionary<string, object> context;
        try
        {
            // The document stays locked while its database and selection are read; the lock ends
            // with the try block.
            using var l = doc.LockDocument();
            context = AiTools.Context(doc.Database);
            var s = doc.Editor.SelectImplied();
            // The "selection" key is always set. It is null when the pickfirst selection is empty
            // or not OK.
            context["selection"] = s.Status == PromptStatus.OK && s.Value.Count > 0 ? AiTools.Selection(doc.Database, s.Value.GetObjectIds()) : null;
        }
        catch (Exception e)
        {
            Log.Write("ai-local: context " + e);
            Pane.Say("לא הצלחתי לקרוא את השרטוט: " + e.Message, true);
            return false;
        }

        // Grok keeps its conversation by an id chosen here, so a second question continues the same conversation.
        if (p == Provider.Grok && conversation == null) conversation = "elvabex-" + Guid.NewGuid().ToString("N")[..12];

        // Set before the thread starts, so a second Send and the bridge see it at once. stopAsked
        // is cleared so an earlier Stop cannot kill this request.
        Running = true;
        stopAsked = false;
        var prompt = LocalAi.Prompt(context, text);
        new Thread(() => Run(p, program, prompt, model)) { IsBackground = true, Name = "elvabex-ai-local" }.Start();
        return true;
    }

    /// <summary>
    /// Runs on a background thread. Steps in order: bridge and token file, config, agy
    /// registration, process start, stdin and stderr handled on their own threads, stdout read line
    /// by line, then the outcome sorted. Cleanup always runs.
    /// </summary>
    static void Run(Provider p, string program, string text, string model)
    {
        string tokenFile = null, configPath = null;
        var agyRule = false; // set before the launch, so a launch failure still removes it
        try
        {
            // Built once with Tool as its handler, then reused.
            bridge ??= new BridgeServer(Tool);
            // A per-process folder in the temp directory. It is both the working directory and the
            // place for the token, so each run overwrites the last token.
            var data = Path.Combine(Path.GetTempPath(), "elvabex-free-ai-" + System.Diagnostics.Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(data);
            tokenFile = Path.Combine(data, "token");
            File.WriteAllText(tokenFile, bridge.Token);
            var mcpExe = McpExe();
            var l = LocalAi.Build(p, text, turns, conversation, model, mcpExe, bridge.Port, tokenFile, data);
            // configPath is set only when this run writes a file, so finally deletes only a file
            // this run created.
            if (l.ConfigPath != null) File.WriteAllText(configPath = l.ConfigPath, l.ConfigJson);
            if (p == Provider.Agy)
            {
                // agy has to be allowed to use this connection: the rule goes into the user's own file and is
                // removed the moment this request's work is done.
                agyRule = true;
                // The settings rule and the registration (30 s limit) are both undone in finally,
                // because agyRule is already true.
                LocalAi.AllowAgy(LocalAi.AgySettings);
                Spawn.Run(program, LocalAi.AgyRegister(mcpExe, bridge.Port, tokenFile), 30000);
            }

            var info = Spawn.Info(program, l.Args, data);
            Log.Write("ai-local: start " + p + " turn " + turns);
            using var proc = Process.Start(info);
            job = proc;
            // Stop pressed before job was set only raised the flag, so the process is killed here
            // as soon as it exists.
            if (stopAsked) Spawn.Kill(proc.Id); // Stop was pressed while it was starting up
            var stdin = System.Text.Encoding.UTF8.GetBytes(l.Stdin);
            // The prompt is written on its own thread and then stdin is closed, so a long prompt
            // cannot block while stdout is not yet being read.
            new Thread(() => { try { proc.StandardInput.BaseStream.Write(stdin, 0, stdin.Length); proc.StandardInput.Close(); } catch { } }) { IsBackground = true }.Start();
            var err = new System.Text.StringBuilder();
            // stderr is drained at the same time, so a full error pipe cannot stall the child
            // while stdout is read.
            var errThread = new Thread(() => { try { err.Append(proc.StandardError.ReadToEnd()); } catch { } }) { IsBackground = true };
            errThread.Start();

            var events = new List<AiEvent>();
            var rawOut = new System.Text.StringBuilder();
            string failed = null;
            // Carried between lines by ref, because AgyLine works on accumulated text.
            string agyText = "";
            string line;
            // Claude, Codex and Agy output is parsed line by line and shown at once. When Claude
            // or Agy returns a failure text, the latest one wins. Any other provider (Grok) is
            // buffered whole.
            while ((line = proc.StandardOutput.ReadLine()) != null)
            {
                // The list is reused for every line and cleared first, so no event is shown twice.
                events.Clear();
                string crashed = null;
                if (p == Provider.Claude) crashed = LocalAi.ClaudeLine(line, events);
                else if (p == Provider.Codex) LocalAi.CodexLine(line, events);
                else if (p == Provider.Agy) crashed = LocalAi.AgyLine(line, events, ref agyText);
                else rawOut.AppendLine(line);
                if (crashed != null) failed = crashed;
                foreach (var ev in events) Show(ev);
            }
            proc.WaitForExit();
            // stderr reading gets up to two more seconds after exit.
            errThread.Join(2000);

            if (p == Provider.Grok)
            {
                events.Clear();
                // Grok output is parsed only once the process has exited, from everything
                // collected.
                failed = LocalAi.GrokOutput(rawOut.ToString(), events);
                foreach (var ev in events) Show(ev);
            }

            // Cleared first, so a later Stop does not target a finished process.
            job = null;
            // Example: exit 0 with a parser failure text still counts as a failure.
            var ok = proc.ExitCode == 0 && failed == null;
            Log.Write("ai-local: exit " + proc.ExitCode + (failed != null ? " error: " + Cut(failed, 200) : ""));
            // Parser failure and stderr are joined and checked in this order: Git missing (Claude
            // only), signed out, parser message, then the raw stderr tail.
            var what = failed + " " + err;
            if (!ok && p == Provider.Claude && LocalAi.NeedsGit(what))
                Ui(() =>
                {
                    Pane.Say("Claude צריך את Git for Windows. ההתקנה בלחיצה, למשתמש הזה בלבד:", true);
                    // Added straight to the chip; the next RenderChip removes it.
                    Chip?.Children.Add(Act("התקנת Git", InstallGit, primary: true));
                });
            else if (!ok && LocalAi.SignedOutText(what))
                Ui(() => { state[p] = St.SignedOut; RenderChip(); Pane.Say(LocalAi.Short(p) + " לא מחובר. לוחצים \"התחברות\" למעלה ושולחים שוב.", true); });
            else if (failed != null) Ui(() => Pane.Say(failed, true));
            else if (!ok)
            {
                // A genuine crash: it has said something, and that something is the answer.
                var tail = err.ToString().Trim();
                // Keeps the last 600 characters: a 1000-character stderr shows characters 400 to
                // 999.
                if (tail.Length > 600) tail = tail[^600..];
                Ui(() => Pane.Say(tail.Length > 0 ? tail : LocalAi.Short(p) + " נעצר.", true));
            }
            // Only a successful run counts as a turn, so a failure does not advance the
            // conversation passed to Build.
            if (ok) turns++;
        }
        catch (Exception e)
        {
            // An exception is logged and shown, job is cleared, and turns does not change.
            Log.Write("ai-local: " + e.GetType().Name + " " + e.Message);
            Ui(() => Pane.Say("שגיאה: " + e.Message, true));
            job = null;
        }
        finally
        {
            // Runs after success, failure or exception alike.
            if (agyRule)
            {
                // agy keeps its MCP servers in its own file: the entry goes again, and so does the rule.
                try { Spawn.Run(program, new List<string> { "mcp", "remove", "elvabex" }, 30000); }
                catch (Exception e) { Log.Write("ai-local: agy mcp remove " + e.Message); }
                try { LocalAi.RemoveAgyRule(LocalAi.AgySettings); }
                catch (Exception e) { Log.Write("ai-local: agy rule " + e.Message); }
            }
            // Deletion errors are ignored; the next run overwrites the token file anyway.
            if (tokenFile != null) { try { File.Delete(tokenFile); } catch { } }
            if (configPath != null) { try { File.Delete(configPath); } catch { } }
            // From here on Tool refuses bridge calls; Idle is then posted to the pane.
            Running = false;
            Ui(() => Pane.Idle());
        }
    }

    /// <summary>
    /// Runs on Run's thread. Text and errors go to the pane through Ui, a conversation id is stored
    /// for the next Build, and other kinds are dropped.
    /// </summary>
    static void Show(AiEvent ev)
    {
        switch (ev.What)
        {
            // Empty text is skipped.
            case AiEvent.Kind.Text when ev.Value.Length > 0: Ui(() => Pane.Ai(ev.Value)); break;
            case AiEvent.Kind.Error: Log.Write("ai-local: tool error " + Cut(ev.Value, 200)); Ui(() => Pane.Say(ev.Value, true)); break;
            case AiEvent.Kind.Conversation: conversation = ev.Value; break;
        }
    }

    /// <summary>
    /// The flag is set first, so a request whose process has not started yet is killed by Run as
    /// soon as it starts.
    /// </summary>
    public static void Stop()
    {
        stopAsked = true;
        // Copied to a local, because Run may set job to null at the same moment.
        var p = job;
        if (p == null) return;
        Spawn.Kill(p.Id);
        Log.Write("ai-local: stopped by the person");
    }

    /// The bridge handler: answers only while a request is running, and only on the drawing that was open
    /// when the request was sent.
    static object Tool(string name, Dictionary<string, object> args)
    {
        // Called on the bridge's threads, and refuses every call outside a running request.
        if (!Running) throw new ToolFailed("No ELVABEX assistant request is running in AutoCAD.");
        // Null args become an empty dictionary. The same call object is shown to the person and,
        // for most tools, passed to AiTools.Step.
        var show = new AiCall { Id = "mcp", Name = name, Input = args ?? new Dictionary<string, object>() };
        // The step is shown before it runs, so the person sees what the assistant asked for.
        Ui(() => Pane.Steps(new[] { Assistant.StepText(show) }));
        // Timeouts: run_lisp 5 min, to leave time for the approval; import_* and
        // other_file_inspect 3 min; every other tool 60 s.
        return Main(() =>
        {
            var d = Application.DocumentManager.MdiActiveDocument;
            if (d == null) throw new ToolFailed("No drawing is open in AutoCAD.");
            // Compared by reference with the drawing captured in Send.
            if (d != doc) throw new ToolFailed("The person switched to another drawing: stop and tell them.");
            // Saved-command tools are answered before the busy check, so they still work while a
            // command is running.
            if (name is "propose_command" or "my_commands") return SavedCommands.Tool(name, args);
            // Nothing is drawn while a command is running.
            var draws = (Application.GetSystemVariable("CMDNAMES") as string ?? "").Trim();
            // Only tools LocalAi.Draws marks as drawing are refused; the others continue.
            if (draws.Length > 0 && LocalAi.Draws(name)) throw new ToolFailed("AutoCAD is busy with " + draws + ": ask the person to finish or cancel it (Esc), then try again.");
            if (OtherDrawings.IsTool(name)) return OtherDrawings.Tool(name, args, d);
            if (name == "run_lisp")
            {
                // The person approves each expression before it is typed at the command line.
                var expr = Assistant.OneLine(Json.Str(args, "code"));
                // OneLine returns null unless the code is exactly one balanced expression.
                if (expr == null) throw new ToolFailed("Refused: not one balanced AutoLISP expression.");
                if (!AiRun.ConfirmLisp(expr, Json.Str(args, "explanation"))) throw new ToolFailed("The person declined this AutoLISP. Do it with the other tools, or explain why it is needed.");
                Log.Write("ai-local: run_lisp approved");
                // The text is queued with a trailing newline; because its result is not captured,
                // the reply points the assistant to query_entities.
                d.SendStringToExecute(expr + "\n", false, false, false);
                return "Typed at the AutoCAD command line after the person approved it. Its return value is not captured: verify with query_entities.";
            }
            // Drawing tools take a write lock with a named command; all others take a default
            // lock. The lock is held to the end of the lambda, so Regen runs inside it.
            using var l = LocalAi.Draws(name)
                ? d.LockDocument(DocumentLockMode.Write, "RTPTF_AI_STEP", "RTPTF_AI_STEP", false)
                : d.LockDocument();
            if (name == "zoom") return LocalAi.Unwrap(AiRun.Zoom(d, show));
            // Step takes a list of calls; this call is the only one, so its result is element 0.
            var r = AiTools.Step(d.Database, new List<AiCall> { show })[0];
            // Regenerates after a drawing change; a failed regen is only logged and the result is
            // still returned.
            if (LocalAi.Draws(name)) { try { d.Editor.Regen(); } catch (Exception e) { Log.Write("ai-local: regen " + e.Message); } }
            return LocalAi.Unwrap(r);
        }, name == "run_lisp" ? 300000
            : name.StartsWith("import_", StringComparison.Ordinal) || name == "other_file_inspect" ? 180000 : 60000);
    }

    /// Runs on the UI thread (where a modal AutoCAD command also has to run). A tool taking this long has
    /// almost certainly opened a dialog that nobody can see: a timeout says so rather than hanging the wire.
    static object Main(Func<object> f, int timeoutMs)
    {
        // Posts f to the UI dispatcher and blocks the calling bridge thread until it finishes or
        // times out. Called on the UI thread itself, the posted work could not run, so the wait
        // would end in the timeout.
        object result = null; Exception error = null;
        var done = new ManualResetEventSlim();
        Pane.Dispatcher.BeginInvoke(new Action(() =>
        {
            try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); }
        }));
        // After a timeout, f may still run later, but its result is discarded.
        if (!done.Wait(timeoutMs)) throw new ToolFailed("AutoCAD did not answer in time (a dialog may be open, or a command is running).");
        // A ToolFailed passes through with its own message; any other exception is logged and
        // rewrapped with its type name.
        if (error is ToolFailed) throw error;
        if (error != null) { Log.Write("ai-local: tool " + error); throw new ToolFailed(error.GetType().Name + ": " + error.Message); }
        return result;
    }

    /// <summary>
    /// Cut("abcdef", 3) gives "abc…"; a string that already fits is returned unchanged.
    /// </summary>
    static string Cut(string s, int n) => s.Length <= n ? s : s[..n] + "…";
    /// <summary>
    /// A null string counts as empty; Tail("abcdef", 4) gives "cdef".
    /// </summary>
    static string Tail(string s, int n) => (s ?? "").Length <= n ? s ?? "" : s[^n..];
}
