/*
 * Builds the add-in's ribbon tab, keeps it present and matched to the colour theme, and holds the
 * drawing side of the slide export. Install adds the tab at once, or waits until the ribbon
 * exists, and calls Add again whenever the workspace changes. Add builds the panels through
 * RibbonLayout, labels the account button and subscribes Account to SiteWindow.Shown so later
 * status updates relabel it. SetIcon repaints the SITE button and tells every other bar to repaint
 * for the current theme. Handler sends each button's command line to whichever document is active
 * at the click. PptxDb lists eligible layouts, gathers attribution text, plots each pick to a
 * temporary PNG and writes the collected slides through Pptx.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin
{
    internal static class Ribbon
    {
        // One tab, added once under our id. The account button (RTPTF_SITE) is the
        // sign-in place.
        public static void Install()
        {
            // ComponentManager.Ribbon stays null until the ribbon control has been created, so
            // Install can run before there is anything to add a tab to.
            if (ComponentManager.Ribbon == null)
            {
                // The ribbon does not exist yet; add the tab once it does.
                ComponentManager.ItemInitialized += OnItem;
            }
            else
            {
                Add();
            }

            // Going back to the ribbon workspace rebuilds the tabs.
            Application.SystemVariableChanged += (s, e) =>
            {
                // WSCURRENT changes on any workspace switch, and Add's FindTab check makes the
                // call do nothing while the tab still exists. A colour theme change only repaints
                // icons.
                if (e.Name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase)) Add();
                else if (e.Name.Equals("COLORTHEME", StringComparison.OrdinalIgnoreCase)) SetIcon();
            };
        }

        private static void OnItem(object sender, EventArgs e)
        {
            // ItemInitialized fires for many ribbon items, so the handler stays subscribed until
            // the ribbon itself exists. It then unsubscribes, which means the tab is added from
            // here only once.
            if (ComponentManager.Ribbon == null) return;
            ComponentManager.ItemInitialized -= OnItem;
            Add();
        }

        // The SITE button, kept so the theme switch can repaint its icon.
        private static RibbonButton site;
        // Marks our tab, so a second Add does not stack another one.
        private const string TabId = "RTPTF_TAB";

        // Relabels the account button after the account state: the cube balance when
        // signed in, a plain account label when the balance is not known.
        private static void Account(R3.Status s)
        {
            // Both signed-in and offline count as a known account and get the account tooltip. Any
            // other state, including a default Status, gets the sign-in label and SignInTip. Only
            // signed-in shows the balance, formatted with invariant thousands separators: 12345
            // cubes shows as 12,345 above a second line.
            bool link = s.State == "signed-in" || s.State == "offline";
            RibbonLayout.Relabel("signin", !link ? "התחברות"
                : s.State == "signed-in"
                    ? s.Cubes.ToString("N0", CultureInfo.InvariantCulture) + "\nקיובים"
                    : "החשבון",
                link ? "החשבון ב-ELVABEX"
                    + (string.IsNullOrEmpty(s.Email) ? "" : ": " + s.Email)
                    + ". החשבון, יתרת הקיובים והתנתקות בחלון SITE."
                    : SignInTip);
        }

        // The tooltip the account button shows to anyone still signed out.
        private const string SignInTip =
            "התחברות לחשבון ELVABEX: עוזר AI, כלי AI ונתוני פרויקט, בתשלום בקיובים (RTPTF_SITE)";

        /// <summary>
        /// Copies the panel's items into a new list before clearing the source, so the returned
        /// items can be placed in another panel.
        /// </summary>
        private static List<RibbonItem> Take(RibbonPanel p)
        {
            var items = p.Source.Items.ToList();
            p.Source.Items.Clear();
            return items;
        }

        /// <summary>
        /// Wraps the items, in the order given, in a new titled panel.
        /// </summary>
        private static RibbonPanel Panel(string title, params RibbonItem[] items)
        {
            var source = new RibbonPanelSource { Title = title };
            foreach (var i in items) source.Items.Add(i);
            return new RibbonPanel { Source = source };
        }

        private static void Add()
        {
            var ribbon = ComponentManager.Ribbon;
            // The early return makes Add idempotent across both Install paths and repeated
            // workspace switches.
            if (ribbon == null || ribbon.FindTab(TabId) != null) return;

            // Kept in a field: the theme switch repaints this button's own icon.
            site = new RibbonButton
            {
                Text = "SITE", ShowText = true, ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = "SITE: מה זה SITE, מה חינמי, והתחברות לחשבון ELVABEX (RTPTF_SITE)",
                CommandParameter = "_RTPTF_SITE ",
                CommandHandler = new Handler()
            };
            var panel = new RibbonPanelSource { Title = "SITE" };
            panel.Items.Add(site);
            // Sends the same SITE command as the SITE button and starts out with the signed-out
            // tooltip.
            var account = new RibbonButton
            {
                ToolTip = SignInTip,
                CommandParameter = "_RTPTF_SITE ", CommandHandler = new Handler()
            };

            var tab = new RibbonTab { Title = "ELVABEX", Id = TabId };
            RibbonLayout.Build(tab, site, account);

            // Signed in, but the balance is not fetched yet: shown as offline.
            Account(R3.SignedIn
                ? new R3.Status { State = "offline" }
                : new R3.Status());
            // Removing before adding keeps a single subscription when Add runs again after a
            // rebuild, so one status update relabels the button only once.
            SiteWindow.Shown -= Account;
            SiteWindow.Shown += Account;

            // The tab goes onto the ribbon only after its buttons and labels are set. SetIcon
            // follows because the icons depend on the current theme.
            ribbon.Tabs.Add(tab);
            SetIcon();
            Elvabex.Core.Log.Write("ribbon: tab added");
        }

        // All ribbon icons follow the colour theme.
        private static void SetIcon()
        {
            // There is nothing to paint before Add has built the SITE button, and Add calls
            // SetIcon itself once it has.
            if (site == null) return;
            // An exception from any bar is logged and stops the bars after it from repainting this
            // time, but it never leaves the system-variable event handler.
            try
            {
                bool dark = PluginApp.Dark();
                site.Image = Icons.Render("site", dark);
                site.LargeImage = Icons.Render("site", dark, 32);
                InfoRun.SetIcon(dark);
                ImportBar.SetIcons(dark);
                InsertRun.SetIcon(dark);
                CategoryBar.SetIcons(dark);
                FreeBar.SetIcon(dark);
                MvatBar.SetIcon(dark);
                RibbonLayout.SetIcons(dark);
                SearchBar.SetIcon(dark);
                SheetBar.SetIcons(dark);
                AiRun.SetIcon(dark);
            }
            catch (Exception e)
            {
                Elvabex.Core.Log.Write("ribbon: icon " + e.Message);
            }
        }

        // Sends the command line to the active document, so the command runs in that
        // document, not in the one that was active when the ribbon was built.
        internal sealed class Handler : ICommand
        {
            public event EventHandler CanExecuteChanged;
            public bool CanExecute(object p) => true;
            public void Execute(object p)
            {
                // Every button carries its own command line.
                var text = (p as RibbonButton)?.CommandParameter as string;
                var doc = Application.DocumentManager.MdiActiveDocument;
                // The ribbon passes the clicked button as the parameter, and a missing text or no
                // open document does nothing. SendStringToExecute queues the text to activate the
                // document without echo, and the trailing space in each CommandParameter ends the
                // command name.
                if (text != null && doc != null) doc.SendStringToExecute(text, true, false, false);
            }
        }
    }

    // One slide to plot: a window in model space, or a layout whenever Layout is set.
    internal sealed class PptPick
    {
        public string Title;
        public string Layout;
        /// <summary>
        /// Read only when Layout is null, and then handed as is to PlotPng.Window.
        /// </summary>
        public double[] Window;
    }

    internal sealed class PptResult
    {
        /// <summary>
        /// Counts only the pictures written to the file. Each failed pick adds one entry to Errors,
        /// and the export carries on with the next.
        /// </summary>
        public int           Slides;
        public List<string>  Errors = new List<string>();
    }

    // The drawing side of the .pptx export: plotting PNGs needs AutoCAD.

    internal static class PptxDb
    {
        /// <summary>
        /// The width cap PlotPng.Media is given when it chooses the plot medium.
        /// </summary>
        private const int MaxWidth = 4000;

        // In the order the player sees them in the Layout tabs.
        public static List<string> Layouts(Database db)
        {
            // Only layouts whose key starts with the add-in's prefix are kept, and they are sorted
            // by TabOrder: tab orders 3, 1, 2 come back as 1, 2, 3.
            var found = new List<(int Order, string Name)>();
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (DBDictionaryEntry entry in
                         (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
                {
                    if (!entry.Key.StartsWith("ELVABEX-", StringComparison.Ordinal)) continue;
                    var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    found.Add((layout.TabOrder, entry.Key));
                }
            }
            return found.OrderBy(x => x.Order).Select(x => x.Name).ToList();
        }

        /// <summary>
        /// Collects the text of every MText on the attribution layer in model space, in model-space
        /// order, for the slide footers. The as cast skips other entity types.
        /// </summary>
        public static List<string> Sources(Database db)
        {
            var sources = new List<string>();
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var mtext = tr.GetObject(id, OpenMode.ForRead) as MText;
                    if (mtext != null && mtext.Layer == AcadNames.AttributionLayer) sources.Add(mtext.Text);
                }
            }
            return sources;
        }

        public static PptResult Export(Database db, IList<PptPick> picks,
                                       string project, string path)
        {
            var result = new PptResult();

            (string File, int W, int H)? medium = PlotPng.Media(db, MaxWidth, out string error);
            if (medium == null)
            {
                result.Errors.Add(error);
                return result;
            }

            // One footer, stamped with the time of the export, is shared by every slide.
            string[] footer = Pptx.Footer(project, DateTime.Now, Sources(db));
            var slides = new List<PptSlide>();

            foreach (PptPick pick in picks)
            {
                // Each pick gets a fresh temporary name, so leftover files never collide. The
                // finally block deletes the file whether the plot succeeded, returned an error or
                // threw.
                string png = Path.Combine(Path.GetTempPath(),
                    "elvabex-pptx-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    // A layout name takes priority, so a pick that has both a layout and a window
                    // plots the layout.
                    string err = pick.Layout != null
                        ? PlotPng.Layout(db, pick.Layout, medium.Value.File, png)
                        : PlotPng.Window(db, pick.Window, medium.Value.File, png);
                    if (err != null)
                    {
                        result.Errors.Add(pick.Title + ": " + err);
                        // continue still runs the finally block, so the PNG is removed before the
                        // next pick.
                        continue;
                    }

                    slides.Add(new PptSlide
                    {
                        Title  = pick.Title,
                        Png    = File.ReadAllBytes(png),
                        Footer = footer
                    });
                }
                catch (Exception e)
                {
                    result.Errors.Add(pick.Title + ": " + e.Message);
                    Elvabex.Core.Log.Write("pptx: " + pick.Title + " " + e);
                }
                finally
                {
                    // Failures to delete are swallowed, so cleanup never replaces the plot result.
                    try { File.Delete(png); } catch { }
                }
            }

            // With no slide plotted, no file is written: anything already at path is left
            // untouched and Slides stays 0.
            if (slides.Count == 0) return result;

            // Write sits outside the per-pick try, so its exceptions reach the caller.
            Pptx.Write(path, slides);
            result.Slides = slides.Count;
            Elvabex.Core.Log.Write("pptx: " + slides.Count + " slides, " +
                                result.Errors.Count + " failed, " + path);
            return result;
        }
    }
}
