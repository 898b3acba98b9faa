/*
 * Builds the ribbon items for the zoning-plan submission workflow and keeps users' saved script
 * tools loaded into open drawings. MvatBar makes a hub button and one button per entry of the
 * Steps table, each carrying its command string as CommandParameter for Ribbon.Handler, plus an
 * area-calculation button whose handler only shows a message. MyTools keeps a version counter that
 * Refresh bumps after every save or delete; on each idle tick it compares that counter with the
 * version recorded for the active document and, when the drawing is behind and no command is
 * running, trusts the tool folder and sends the load expression. Init must run once to wire the
 * guard, the idle handler and the cleanup of closed documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Windows;
using Elvabex.Core;

namespace Elvabex.Plugin
{
    internal static class MvatBar
    {
        /// <summary>
        /// Kept so SetIcon can swap its images after Panel has built it; it stays null until Panel
        /// runs.
        /// </summary>
        private static RibbonButton hub;

        /// <summary>
        /// Returns the hub command first, then the steps in table order, each as "_" plus the
        /// command plus a trailing space, for example "_MVTGVUL ", so the text submits the command.
        /// </summary>
        public static List<RibbonButton> Buttons()
        {
            List<RibbonButton> list = new List<RibbonButton>();
            list.Add(new RibbonButton { ToolTip = "לוח מבא\"ת: כל שלבי ההגשה לפי הסדר (MVT)", CommandParameter = "_MVT ", CommandHandler = new Ribbon.Handler() });
            foreach (var s in Steps)
                list.Add(new RibbonButton { ToolTip = s.Tip + " (" + s.Cmd + ")", CommandParameter = "_" + s.Cmd + " ", CommandHandler = new Ribbon.Handler() });
            return list;
        }

        public static RibbonButton AreaButton()
        {
            return new RibbonButton { ToolTip = AreaTip, CommandHandler = new Soon() };
        }

        public static RibbonPanel Panel()
        {
            RibbonPanelSource steps = new RibbonPanelSource { Title = "MVAT · מבא״ת" };
            hub = new RibbonButton
            {
                Text = "מבא״ת",
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                ToolTip = "לוח מבא\"ת: כל שלבי ההגשה לפי הסדר (MVT)",
                CommandParameter = "_MVT ",
                CommandHandler = new Ribbon.Handler()
            };
            steps.Items.Add(hub);
            RibbonRowPanel steprows = new RibbonRowPanel();
            for (int i = 0; i < Steps.Length; i++)
            {
                // Breaks the rows before every third step after the first: with seven steps,
                // indices 3 and 6 start new rows, giving rows of 3, 3 and 1.
                if (i > 0 && i % 3 == 0) steprows.Items.Add(new RibbonRowBreak());
                var s = Steps[i];
                steprows.Items.Add(new RibbonButton
                {
                    Text = s.Ch,
                    ShowText = true,
                    ShowImage = false,
                    Size = RibbonItemSize.Standard,
                    ToolTip = s.Tip + " (" + s.Cmd + ")",
                    CommandParameter = "_" + s.Cmd + " ",
                    CommandHandler = new Ribbon.Handler()
                });
            }
            steps.Items.Add(steprows);
            return new RibbonPanel { Source = steps };
        }

        public static RibbonPanel AreaPanel()
        {
            RibbonPanelSource panel = new RibbonPanelSource { Title = "חישוב שטחים" };
            panel.Items.Add(new RibbonButton
            {
                Text = "חישוב שטחים",
                ShowText = true,
                ShowImage = false,
                Size = RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                ToolTip = AreaTip,
                CommandHandler = new Soon()
            });
            return new RibbonPanel { Source = panel };
        }

        /// <summary>
        /// Does nothing before Panel has run, because only the hub button has an image; it renders
        /// the 16 and 32 pixel icons for the given theme.
        /// </summary>
        public static void SetIcon(bool dark)
        {
            if (hub == null) return;
            hub.Image = Icons.Render("plans", dark, 16);
            hub.LargeImage = Icons.Render("plans", dark, 32);
        }

        /// <summary>
        /// The order here is the order of the buttons on the panel and in the flat list.
        /// </summary>
        private static readonly (string Cmd, string Ch, string Tip)[] Steps =
        {
            ("MVTPLAN", "הגדרת תכנית", "שכבות, בלוקים וגופנים רשמיים של מבא\"ת, וקנה המידה"),
            ("MVTGVUL", "קו כחול", "גבול התכנית בשכבה pgvul1, סגור ובדוק"),
            ("MVTCELL", "תאי שטח", "תא, ייעוד ומספר, שטח מחושב"),
            ("MVTFRAME", "מסגרות", "מסגרות הדפסה בגודל הנכון לקנה המידה"),
            ("MVTPARCEL", "גושים וחלקות", "גוש, חלקה וישויות"),
            ("MVTCHECK", "בדיקה", "בדיקה לפני הגשה, עם תיקון בלחיצה"),
            ("MVTEXPORT", "ייצוא", "קבצי DWG 2004 ו-ZIP להעלאה למבא\"ת")
        };

        private const string AreaTip = "הכנת השרטוט לרובוט חישוב השטחים של רישוי זמין. בקרוב.";

        /// <summary>
        /// Always enabled and never changes state, so the CanExecuteChanged accessors store
        /// nothing.
        /// </summary>
        private sealed class Soon : System.Windows.Input.ICommand
        {
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object p) { return true; }
            public void Execute(object p)
            {
                Msg.Show("חישוב שטחים בעבודה, ויגיע בגרסה הבאה.");
            }
        }
    }

    internal static class MyTools
    {
        /// <summary>
        /// Starts at 1 and Init's Refresh raises it to 2, so every drawing, having no entry in
        /// loaded, counts as behind on the first idle tick.
        /// </summary>
        private static int version = 1;
        /// <summary>
        /// Maps each open document to the version last sent to it.
        /// </summary>
        private static readonly Dictionary<Autodesk.AutoCAD.ApplicationServices.Document, int> loaded
            = new Dictionary<Autodesk.AutoCAD.ApplicationServices.Document, int>();

        public static void Init()
        {
            ToolGuard.Install();
            Refresh();
            // Dropping closed documents keeps the dictionary from holding them after they are
            // gone.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed +=
                (s, e) => loaded.Remove(e.Document);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        public static List<SavedTool> List()
        {
            return ToolStore.List(ToolStore.Dir);
        }

        private static void Refresh()
        {
            // Only intact tools' names go to the guard; bumping version marks every drawing stale,
            // so each reloads the next time it is active and idle.
            ToolGuard.SetNames(List().Where(t => t.Intact).Select(t => t.Name));
            version++;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc
                    = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null || (loaded.TryGetValue(doc, out int v) && v == version)) return;
                // A non-empty CMDNAMES means a command is active; returning before the version is
                // recorded makes a later idle tick try again.
                if ((Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES") as string ?? "").Trim().Length > 0) return;

                // Recorded before loading, so a null expression or an exception below is not
                // retried until the next Refresh.
                loaded[doc] = version;
                List<SavedTool> tools = List();
                string load = ToolStore.LoadExpression(tools);
                if (load == null) return;
                // Runs before sending so the tool folder is already on TRUSTEDPATHS when the load
                // expression executes.
                Trust();
                // Sent without echo, unlike Run, which echoes the tool's command.
                doc.SendStringToExecute(load + "\n", true, false, false);
                Log.Write("tools: " + tools.Count(t => t.Intact) + " loaded into a drawing"
                    + (tools.Any(t => !t.Intact) ? ", " + tools.Count(t => !t.Intact) + " not loaded" : ""));
            }
            catch (Exception ex) { Log.Write("tools: load " + ex.GetType().Name + " " + ex.Message); }
        }

        private static void Trust()
        {
            // A null result leaves TRUSTEDPATHS as it is and nothing is logged.
            string patched = ToolStore.WithTrusted(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("TRUSTEDPATHS") as string, ToolStore.Dir);
            if (patched == null) return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("TRUSTEDPATHS", patched);
            Log.Write("tools: folder added to TRUSTEDPATHS");
        }

        public static bool AcadHas(string name)
        {
            try
            {
                // Looks up the internal Utils type by reflection; a missing type or method, or any
                // exception, yields false.
                var utils = typeof(Autodesk.AutoCAD.ApplicationServices.Application).Assembly.GetType("Autodesk.AutoCAD.Internal.Utils");
                var m = utils?.GetMethod("IsCommandDefined", new Type[] { typeof(string) });
                return m != null && (bool)m.Invoke(null, new object[] { name });
            }
            catch { return false; }
        }

        public static SavedTool Save(string name, string code, string explanation)
        {
            SavedTool t = ToolStore.Save(ToolStore.Dir, name, code, explanation);
            Log.Write("tools: saved " + t.Name);
            // Refresh makes every drawing reload on its next idle tick, so the new tool becomes
            // available there.
            Refresh();
            return t;
        }

        public static void Run(string name)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Names for which Lisp.CheckName returns a message are never sent to the command line.
            if (doc == null || Lisp.CheckName(name) != null) return;
            doc.SendStringToExecute(name + "\n", true, false, true);
        }

        public static void Delete(string name)
        {
            // When the store deletes nothing, neither the log, the version nor the drawing
            // changes.
            if (!ToolStore.Delete(ToolStore.Dir, name)) return;
            Log.Write("tools: deleted " + name.ToUpperInvariant());
            Refresh();
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Sets the c:name function to nil in the active drawing, only for a name that passes
            // CheckName.
            if (doc != null && Lisp.CheckName(name) == null)
                doc.SendStringToExecute("(progn (setq c:" + name + " nil) (princ))\n", true, false, false);
        }
    }
}
