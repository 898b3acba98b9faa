using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using WS = Autodesk.AutoCAD.Windows;
using WF = System.Windows.Forms;

namespace Elvabex.Plugin
{
    // The aerial photo under the drawing is AutoCAD's own map (GEOMAPMODE). It needs the drawing's
    // location in the Israeli grid, which is set on the drawing before the map is switched on.
    internal static class AerialMap
    {
        public const short Off = 0, Aerial = 1, Hybrid = 3;
        const string NoPlace = "כדי להציג תצ״א צריך לדעת איפה השרטוט יושב ברשת ישראל.\n"
                             + "ייבאו קודם משהו מ\"ייבוא\" (למשל גושים וחלקות), ואז לחצו שוב על תצ״א.";
        const string Unavailable = "המפה של אוטוקאד לא זמינה כרגע.\n"
                             + "היא דורשת חיבור לחשבון Autodesk (כפתור הכניסה למעלה מימין באוטוקאד) וחיבור לאינטרנט.\n"
                             + "אפשר לנסות גם את הפקודה GEOMAP של אוטוקאד.";

        public static void Run()
        {
            Log.Write("cmd: aerial");
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc is null) return;
                if (!R3.Ready) { Application.ShowModalWindow(new SiteWindow(PluginApp.Dark())); return; }
                if (!Placement.InModel()) { Say("עברו למרחב המודל כדי להציג תצ״א."); return; }
                var db = doc.Database;

                // Where the drawing sits: the middle of what is on screen. Without a stored offset,
                // a view inside Israel counts as plain Israeli grid.
                var view = Placement.ViewBox(doc.Editor);
                var beforeAt = view is null ? null : new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 };
                var before = Placement.ReadOffset(db)
                             ?? (beforeAt is not null && Itm.InIsrael(beforeAt[0], beforeAt[1]) ? new[] { 0.0, 0.0 } : null);

                var w = new AerialWindow(PluginApp.Dark());
                if (Application.ShowModalWindow(w) != true) return;

                if (w.Mode == Off) { SetMode(Off); doc.Editor.WriteMessage("\nELVABEX: התצ״א כבוי.\n"); return; }

                if (before is null || beforeAt is null) { Say(NoPlace); return; }
                var current = GeoMapDb.Current(db);
                if (current is not null && current != "Israel.IsraeliGrid" && current != GeoMapDb.ItmCs()
                    && Msg.Show("לשרטוט כבר יש מיקום גאוגרפי (" + current + ").\nלהחליף אותו ברשת ישראל של ELVABEX?", "ELVABEX",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No,
                        MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != MessageBoxResult.Yes)
                    return;
                var failed = GeoMapDb.Set(db, beforeAt, before);
                if (failed is not null) { Say(failed); return; }
                Log.Write("aerial: location Israel.IsraeliGrid at " + beforeAt[0] + "," + beforeAt[1]
                    + " offset " + before[0] + "," + before[1]);
                if (!SetMode(w.Mode)) { Say(Unavailable); return; }
                doc.Editor.WriteMessage("\nELVABEX: " + (w.Mode == Hybrid ? "תצ״א עם שמות" : "תצ״א")
                    + " של אוטוקאד מוצג מתחת לשרטוט (רשת ישראל).\n");
            }
            catch (Exception ex) { Log.Write("aerial failed: " + ex); ErrorReport.Send("elvabex", "aerial", ex.ToString()); Say("התצ״א לא הוצג: " + ex.Message); }
        }

        // GEOMAPMODE: 0 off, 1 aerial, 3 aerial with road names. Read back, because AutoCAD will
        // quietly keep the old value when a connection or location is missing.
        static bool SetMode(short mode)
        {
            try
            {
                Application.SetSystemVariable("GEOMAPMODE", mode);
                return Convert.ToInt32(Application.GetSystemVariable("GEOMAPMODE")) == mode;
            }
            catch (Exception ex) { Log.Write("aerial: GEOMAPMODE " + mode + " failed: " + ex.Message); return false; }
        }

        static void Say(string text) => Msg.Show(text, "ELVABEX", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
    }

    // Pick the aerial map.
    internal sealed class AerialWindow : Window
    {
        public short Mode;

        public AerialWindow(bool dark)
        {
            Theme.Apply(this, "תצ״א - ELVABEX", dark);
            var root = new DockPanel();
            var bar = Theme.TitleBar(this, "site"); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
            var body = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };

            var col = new StackPanel();
            col.Children.Add(Theme.Note("המפה של אוטוקאד עצמו (תמונות Bing ברישיון של Autodesk). היא רק מוצגת "
                + "מתחת לשרטוט ולא נשמרת בקובץ. צריך להיות מחובר לחשבון Autodesk."));
            col.Children.Add(Choice("תצלום אוויר", 1, true));
            col.Children.Add(Choice("תצלום אוויר עם שמות", 3, false));
            col.Children.Add(Choice("כבוי", 0, false));
            body.Children.Add(Theme.Section("מפת אוטוקאד", col));

            root.Children.Add(body);
            Content = root;
        }

        Button Choice(string text, short mode, bool primary)
        {
            var b = new Button { Content = text, Height = 40, Margin = new Thickness(0, 10, 0, 0) };
            if (primary) { Theme.Styled(b, "Primary"); b.IsDefault = true; }
            b.Click += (_, _) => { Mode = mode; DialogResult = true; };
            return b;
        }
    }

    // The chat: an assistant that is told what to draw and does it in the drawing (ELVABEX_AI).
    public class AiCommands
    {
        [CommandMethod("ELVABEX", "ELVABEX_AI", CommandFlags.Session)]
        public void Open() => AiRun.Open();

        [CommandMethod("ELVABEX", "ELVABEX_AI_STEP", CommandFlags.UsePickSet | CommandFlags.NoHistory)]
        public void Step() => AiRun.Step();

        [CommandMethod("ELVABEX", "ELVABEX_AI_POST", CommandFlags.NoHistory)]
        public void Post() => AiRun.PostLisp();
    }

    internal static class AiRun
    {
        static readonly Guid PaletteId = new("3b7e9a41-52c8-4f0d-8e6a-91d2c4f7a0b3");

        static WS.PaletteSet? set;
        static AiPane? pane;
        static RibbonButton? button;

        // One task = one drawing. Everything below belongs to it, and a step of any other drawing
        // (a changed tab, a dialog) stops it.
        static Document? doc;
        static string? prompt;
        static string? model;
        static string? taskId;
        internal static string? Previous;
        static bool needContext, undoOpen, sentPrevious;
        // Busy while a task runs; StopAsked once the person asked to stop it.
        internal static bool Busy, StopAsked;

        // The calls waiting for the next step, and a turn's results held while its LISP is typed.
        static List<Elvabex.Core.AiCall>? calls;
        static List<object>? lispResults;
        static int run;                       // one task's calls land; a stale task's do not

        public static RibbonPanel Panel()
        {
            var btn = new RibbonButton
            {
                Text = "עוזר AI", ShowText = true, ShowImage = true,
                Size = RibbonItemSize.Large, Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = "עוזר AI: כתבו מה לשרטט, והוא משרטט. בתשלום בקיובים (ELVABEX_AI)",
                CommandParameter = "_ELVABEX_AI ",
                CommandHandler = new Ribbon.Handler()
            };
            button = btn;
            var src = new RibbonPanelSource { Title = "AI" };
            src.Items.Add(btn);
            AiToolRun.AddButtons(src);
            return new RibbonPanel { Source = src };
        }

        public static void SetIcon(bool dark)
        {
            if (button is null) return;
            button.Image = Icons.Render("ai", dark, 16);
            button.LargeImage = Icons.Render("ai", dark, 32);
        }

        public static void Open()
        {
            Log.Write("cmd: ELVABEX_AI");
            try
            {
                if (!PluginApp.SignedIn()) return;
                if (set is null)
                {
                    pane = new AiPane(PluginApp.Dark());
                    set = new WS.PaletteSet("ELVABEX · עוזר AI", "ELVABEX_AI", PaletteId)
                    {
                        Style = WS.PaletteSetStyles.ShowPropertiesMenu | WS.PaletteSetStyles.ShowCloseButton,
                        DockEnabled = WS.DockSides.Left | WS.DockSides.Right,
                        MinimumSize = new System.Drawing.Size(300, 360)
                    };
                    set.AddVisual("עוזר AI", pane);
                    set.Visible = true;
                    set.Dock = WS.DockSides.Right;
                    set.Size = new System.Drawing.Size(380, 640);
                    Application.DocumentManager.DocumentToBeDestroyed += Closing;
                }
                set.Visible = true;
                pane!.FocusInput();
                pane.Opened();
            }
            catch (Exception ex) { Log.Write("ELVABEX_AI failed: " + ex); ErrorReport.Send("elvabex", "ELVABEX_AI", ex.ToString()); }
        }

        internal static void KeepFocus(bool on) { if (set is not null) set.KeepFocus = on; }

        internal static void Begin(string text, string modelKey)
        {
            doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) { pane!.Say("אין שרטוט פתוח.", true); return; }
            prompt = text;
            model = modelKey;
            taskId = null;
            run++;
            Busy = true;
            StopAsked = false;
            needContext = true;
            calls = null;
            lispResults = null;
            KeepFocus(false);
            Send("_ELVABEX_AI_STEP ");
        }

        static void Send(string s)
        {
            if (!Alive()) return;
            try { doc!.SendStringToExecute("\x03\x03" + s, false, false, false); }
            catch (Exception ex) { Log.Write("ai: send " + ex.Message); }
        }

        static bool Alive()
        {
            if (doc is null) return false;
            // The task's drawing must still be open.
            try { foreach (Document d in Application.DocumentManager) if (d == doc) return true; }
            catch (Exception ex) { Log.Write("ai: documents " + ex.Message); }
            return false;
        }

        static void Closing(object? sender, DocumentCollectionEventArgs e)
        {
            if (!Busy || e.Document != doc) return;
            Log.Write("ai: drawing closed mid-task");
            undoOpen = false;                 // its UNDO-BY is gone with it
            pane!.Say("השרטוט נסגר באמצע המשימה. המשימה נעצרה.", true);
            StopNow();
            doc = null;
        }

        public static void Step()
        {
            if (!Busy || Application.DocumentManager.MdiActiveDocument != doc)
            {
                // Another drawing came up between two steps: the task stops.
                if (Busy) { pane!.Say("השרטוט הוחלף באמצע המשימה. המשימה נעצרה.", true); StopNow(); }
                return;
            }
            try
            {
                if (needContext) { StartTask(); return; }
                var todo = calls; calls = null;
                if (todo is not null) RunCalls(todo);
            }
            catch (Exception ex) { Log.Write("ai: step " + ex); pane!.Say("הפעולה בשרטוט נכשלה (הפרטים ביומן).", true); StopNow(); }
        }

        // Context is gathered here, with the pickfirst selection rather than a pick prompt.
        static void StartTask()
        {
            needContext = false;
            var db = doc!.Database;
            var ctx = AiTools.Context(db);
            var sel = doc!.Editor.SelectImplied();
            ctx["selection"] = sel.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && sel.Value.Count > 0
                ? AiTools.Selection(db, sel.Value.GetObjectIds()) : null;
            var text = prompt;
            var model = AiRun.model;
            var prev = Previous;
            sentPrevious = prev is not null;
            Ask(() => Elvabex.Core.Assistant.Start(text, model, ctx, prev));
        }

        // One reply's calls run in the order the assistant sent them, and every call gets a result,
        // a failed one reported as failed. Nothing after run_lisp runs in the same turn.
        static void RunCalls(List<Elvabex.Core.AiCall> todo)
        {
            var results = new List<object>();
            string? lisp = null;
            for (var i = 0; i < todo.Count; i++)
            {
                if (lisp is not null)
                {
                    // After run_lisp nothing else of this turn has run: say so, so the assistant replans
                    // instead of describing a result the drawing never had.
                    results.Add(Elvabex.Core.Assistant.Result(todo[i].Id, "Not run: it came after run_lisp in the same turn. Send it again.", true));
                    continue;
                }
                var c = todo[i];
                // A run of calls that AiTools handles goes to it in one piece.
                if (AiTools.Handles(c.Name))
                {
                    var run = todo.Skip(i).TakeWhile(x => AiTools.Handles(x.Name)).ToList();
                    results.AddRange(AiTools.Step(doc!.Database, run));
                    i += run.Count - 1;
                    continue;
                }
                if (c.Name == "zoom") { results.Add(Zoom(doc!, c)); continue; }
                var code = Elvabex.Core.Assistant.OneLine(Elvabex.Core.Json.Str(c.Input, "code"));
                if (code is null)
                {
                    results.Add(Elvabex.Core.Assistant.Result(c.Id, "Refused: not one balanced AutoLISP expression.", true));
                    continue;
                }
                if (!ConfirmLisp(code, Elvabex.Core.Json.Str(c.Input, "explanation")))
                {
                    results.Add(Elvabex.Core.Assistant.Result(c.Id, "The person declined this AutoLISP. Do it with the other tools, or explain why it is needed.", true));
                    continue;
                }
                lisp = code;
                results.Add(Elvabex.Core.Assistant.Result(c.Id,
                    "Ran at the command line after the person approved it. Its return value is not captured: verify with query_entities.", false));
            }
            doc!.Editor.Regen();
            if (lisp is null) { Ask(() => Elvabex.Core.Assistant.Results(taskId!, results)); return; }
            // The LISP's return value cannot be read back: the turn's results wait until it has
            // been typed, and ELVABEX_AI_POST sends them.
            lispResults = results;
            Log.Write("ai: run_lisp approved");
            Send(lisp + "\n\x03\x03_ELVABEX_AI_POST ");
        }

        // Typed after the LISP: sends the results held for that turn.
        public static void PostLisp()
        {
            var r = lispResults; lispResults = null;
            if (r is not null && Busy) Ask(() => Elvabex.Core.Assistant.Results(taskId!, r));
        }

        // Zooms to the window the assistant asks for, else to the drawing's extents.
        internal static object Zoom(Document doc, Elvabex.Core.AiCall c)
        {
            var box = Elvabex.Core.Assistant.Pts(Elvabex.Core.Json.Get(c.Input, "window"));
            double[] r;
            if (box is not null && box.Count == 2 && box[0] is not null && box[1] is not null)
                r = new[] { Math.Min(box[0]![0], box[1]![0]), Math.Min(box[0]![1], box[1]![1]),
                            Math.Max(box[0]![0], box[1]![0]), Math.Max(box[0]![1], box[1]![1]) };
            else
            {
                var db = doc.Database;
                db.UpdateExt(true);
                if (Placement.Empty(db))
                    return Elvabex.Core.Assistant.Result(c.Id, "The drawing is empty: nothing to zoom to.", true);
                r = new[] { db.Extmin.X, db.Extmin.Y, db.Extmax.X, db.Extmax.Y };
            }
            if (r[2] - r[0] <= 0 && r[3] - r[1] <= 0)
                return Elvabex.Core.Assistant.Result(c.Id, "window has no size", true);
            Placement.Zoom(doc, r);
            return Elvabex.Core.Assistant.Result(c.Id, Elvabex.Core.Json.Obj("zoomed", true), false);
        }

        internal static bool ConfirmLisp(string code, string explanation)
        {
            var why = string.IsNullOrWhiteSpace(explanation) ? "" : ":\n" + explanation.Trim();
            return Msg.Show("העוזר מבקש להריץ קוד LISP" + why + "\n\n" + code + "\n\nלהריץ?", "ELVABEX · עוזר AI",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No,
                MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) == MessageBoxResult.Yes;
        }

        // ---- the network leg -------------------------------------------------

        // The server call runs on a worker thread; its answer is handled on the UI thread and
        // dropped once another task has started.
        static void Ask(Func<Elvabex.Core.AiReply> call)
        {
            var mine = run;
            pane!.Dispatcher.BeginInvoke(new Action(async () =>
            {
                Elvabex.Core.AiReply r;
                try { r = await Task.Run(call); }
                catch (Exception ex) { Log.Write("ai: " + ex); r = new Elvabex.Core.AiReply { Error = "השרת של ELVABEX לא ענה כרגיל" }; }
                if (mine != run) return;          // a newer task took over
                try { Handle(r); }
                catch (Exception ex) { Log.Write("ai: handle " + ex); pane!.Say("השרת של ELVABEX לא ענה כרגיל", true); End(); }
            }));
        }

        static void Handle(Elvabex.Core.AiReply r)
        {
            if (!Busy) return;                    // the drawing closed while the server answered
            if (r.TaskId is not null) taskId = r.TaskId;
            pane!.Cost(r);
            if (sentPrevious && r.Error is null && !r.Continued) pane.Say("שיחה חדשה התחילה", false);
            sentPrevious = false;
            if (r.Error is not null)
            {
                pane.Say(r.Error, true);
                if (r.CubesCharged is > 0) pane.Say(Elvabex.Core.Assistant.CostLine(r), false);
                if (taskId is not null && r.State is not "stopped") StopNow();
                else End();
                return;
            }
            if (r.Text.Length > 0) pane.Ai(r.Text);   // what it said while it thought
            switch (r.State)
            {
                case "tool_calls":
                    // A stop asked meanwhile goes to the server instead of running the calls.
                    if (StopAsked) { Ask(() => Elvabex.Core.Assistant.Stop(taskId!)); break; }
                    pane.Steps(r.Calls.Select(Elvabex.Core.Assistant.StepText));
                    calls = r.Calls;
                    // The calls run at the next step; the first one of a task opens the undo group
                    // that End closes.
                    Send((undoOpen ? "" : "_.UNDO _BE ") + "_ELVABEX_AI_STEP ");
                    undoOpen = true;
                    break;
                case "needs_confirm":
                    // A stop asked while waiting wins over going ahead.
                    var go = !StopAsked && Msg.Show(Elvabex.Core.Assistant.ConfirmText(r.CubesSoFar), "ELVABEX · עוזר AI",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No,
                        MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) == MessageBoxResult.Yes;
                    var id = taskId!;
                    Ask(go ? () => Elvabex.Core.Assistant.Confirm(id) : () => Elvabex.Core.Assistant.Stop(id));
                    break;
                case "done":
                    Previous = taskId;
                    pane.Say(Elvabex.Core.Assistant.CostLine(r), false);
                    End();
                    break;
                case "stopped":
                    pane.Say("המשימה נעצרה. " + Elvabex.Core.Assistant.CostLine(r), false);
                    End();
                    break;
                default:
                    End();
                    break;
            }
        }

        // Tells the server to stop the task, reports what was charged, and ends it here.
        static void StopNow()
        {
            var id = taskId;
            if (id is not null)
                Task.Run(() => Elvabex.Core.Assistant.Stop(id))
                    .ContinueWith(t => { var s = t.Result; if (s.CubesCharged is not null)
                        pane!.Dispatcher.BeginInvoke(new Action(() => pane.Say("המשימה נעצרה. " + Elvabex.Core.Assistant.CostLine(s), false))); });
            End();
        }

        static void End()
        {
            if (undoOpen) Send("_.UNDO _E ");     // its own group, never the human's
            undoOpen = false;
            Busy = false; StopAsked = false; calls = null; lispResults = null;
            needContext = false; sentPrevious = false;
            pane!.Idle();
        }
    }
}
