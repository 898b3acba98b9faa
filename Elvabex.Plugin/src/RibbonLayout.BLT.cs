/*
 * Builds the plugin's ribbon tab by first gathering already-built buttons from the other bars into
 * a lookup keyed by name. It then walks a fixed layout table and places a fresh copy of each
 * looked-up button, so the originals are never put on the tab themselves. Each copy keeps its
 * source's tooltip, command parameter and a wrapped command handler, and is recorded with an icon
 * key in one shared list. SetIcons and Relabel work only through that list, so they have effect
 * only after Build, and a later Build clears it and forgets earlier copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Windows;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Elvabex.Plugin
{
    // Lays out the tab from buttons the other bars build: each one is copied into its place,
    // keeping its tooltip and command.
    internal static class RibbonLayout
    {
        // Every group, in order, with the key its buttons announce and its rows of buttons.
        private static readonly (string group, string intro, string[][] rows)[] Layout = new[]
        {
            ("SITE", "site", new[] { new[] { "+site", "+signin" }, new[] { "project-data", "project-upload" } }),
            ("ייבוא", "import", new[]
            {
                new[] { "+search", "+layers" },
                new[] { "plans", "parcels", "buildings" },
                new[] { "roads", "contours", "aerial" },
                new[] { "+stats-map", "+shp-file" }
            }),
            ("כלים", "tools", new[]
            {
                new[] { "+insert-scale", "+sheet" },
                new[] { "blocks", "export", "info" },
                new[] { "live-map", "my-tools", "feedback" },
                new[] { "+coord-frame" }
            }),
            ("מבא״ת", "mvat", new[]
            {
                new[] { "+mavat", "+mavat-check" },
                new[] { "mavat-plan", "mavat-blue-line", "mavat-cells" },
                new[] { "mavat-frames", "mavat-parcels", "mavat-export" }
            }),
            ("חישוב שטחים", "area", new[] { new[] { "+area" } }),
            ("עוזר AI", "ai", new[] { new[] { "+ai" }, new[] { "ai-trace", "ai-enhance", "ai-restyle" } })
        };

        // Every button made here, with its icon key, so icons and labels can be changed on
        // every copy.
        private static readonly List<(string key, RibbonButton button)> made = new List<(string key, RibbonButton button)>();

        /// <summary>'site' and 'more' are the buttons the caller made; the rest come from the
        /// other bars.</summary>
        public static void Build(RibbonTab tab, RibbonButton site, RibbonButton more)
        {
            // Clearing first means a second Build leaves only the new copies for SetIcons and
            // Relabel to reach.
            made.Clear();

            // Maps each layout key, without its leading plus, to a source button and the label its
            // copy will show; every key in Layout except layers must be present, or the lookup
            // further down throws KeyNotFoundException.
            var src = new Dictionary<string, (RibbonButton button, string intro)>
            {
                ["site"] = (site, "SITE"),
                ["signin"] = (more, "התחברות"),
                ["search"] = (SearchBar.Button(), "חיפוש"),
                ["plans"] = (ImportBar.Button("plans"), "תב״עות"),
                ["parcels"] = (ImportBar.Button("parcels"), "גושים וחלקות"),
                ["buildings"] = (ImportBar.Button("buildings"), "מבנים"),
                ["roads"] = (ImportBar.Button("roads"), "דרכים"),
                ["contours"] = (ImportBar.Button("contours"), "קווי גובה"),
                ["aerial"] = (ImportBar.Button("aerial"), "תצ״א"),
                // "layers" is built per copy, because it is a menu and each place takes its own.
                ["shp-file"] = (ImportBar.ShpButton(), "קובץ SHP"),
                ["insert-scale"] = (InsertRun.Button(), "הכנסה\nבקנה מידה"),
                ["info"] = (InfoRun.Button(), "מידע"),
                ["live-map"] = (FreeBar.MapButton(), "מפה חיה"),
                ["coord-frame"] = (CoordRun.Button(), "מסגרת\nקואורדינטות"),
                ["area"] = (MvatBar.AreaButton(), "חישוב\nשטחים")
            };

            // The AI panel is read by position: its first plain button becomes the main AI entry,
            // and the first row panel must hold at least three buttons, taken in order as trace,
            // enhance and restyle.
            var aiItems = AiRun.Panel().Source.Items;
            var aiTools = aiItems.OfType<RibbonButton>().First();
            src["ai"] = (aiTools, "עוזר AI");
            var aiShapes = aiItems.OfType<RibbonRowPanel>().First();
            var parts = aiShapes.Items.OfType<RibbonButton>().ToList();
            src["ai-trace"] = (parts[0], "המרה");
            src["ai-enhance"] = (parts[1], "חידוד");
            src["ai-restyle"] = (parts[2], "עיצוב");

            // The project buttons come from one builder; taking the built ones keeps their
            // handlers.
            var project = ProjectPull.Panel().Source.Items.OfType<RibbonButton>().ToList();
            // The first two project buttons are taken as data and upload in that order; fewer than
            // two throws ArgumentOutOfRangeException.
            src["project-data"] = (project[0], "נתוני פרויקט");
            src["project-upload"] = (project[1], "העלאה לפרויקט");

            // The whole category list is kept because Layers builds its menu from it; only the
            // last category button stands alone as the statistics map.
            var cats = CategoryBar.Panel().Source.Items.OfType<RibbonButton>().ToList();
            src["stats-map"] = (cats.Last(), "מפה\nסטטיסטית");

            // The first three items from the sheet bar are taken by position as sheet, blocks and
            // export.
            var sheet = SheetBar.Make();
            src["sheet"] = (sheet[0], "גליון");
            src["blocks"] = (sheet[1], "בלוקים");
            src["export"] = (sheet[2], "ייצוא");

            // Feedback must come first and my-tools second among the free bar's buttons.
            var free = FreeBar.Panel().Source.Items.OfType<RibbonButton>().ToList();
            src["feedback"] = (free[0], "פידבק");
            src["my-tools"] = (free[1], "הכלים שלי");

            var mvat = MvatBar.Buttons();
            // Keys and labels run parallel to the order MvatBar.Buttons returns, so index 6 pairs
            // mavat-check with the seventh button although the layout shows it beside mavat; both
            // arrays and the button list must keep the same length and order.
            var mvatKeys = new[] { "mavat", "mavat-plan", "mavat-blue-line", "mavat-cells", "mavat-frames", "mavat-parcels", "mavat-check", "mavat-export" };
            var mvatTips = new[] { "מבא״ת", "הגדרת תכנית", "קו כחול", "תאי שטח", "מסגרות", "גושים וחלקות", "בדיקה", "ייצוא להגשה" };
            for (var i = 0; i < mvatKeys.Length; i++) src[mvatKeys[i]] = (mvat[i], mvatTips[i]);

            // Each group becomes one panel, added to the tab in table order.
            foreach (var (group, intro, rows) in Layout)
            {
                var panels = new List<RibbonItem>();
                foreach (var row in rows)
                {
                    // A row is large only when every key in it carries a leading plus; a single
                    // unmarked key makes the whole row standard size.
                    var large = row.All(k => k.StartsWith("+", StringComparison.Ordinal));
                    // Only a large row holding one button is vertical: +area gives one vertical
                    // large button, while +site with +signin stays horizontal.
                    var orientation = large && row.Length == 1 ? Orientation.Vertical : Orientation.Horizontal;
                    // The plus is stripped before lookup; layers gets a new menu at each place it
                    // appears, and every other key gets a new copy of its source button with the
                    // group intro.
                    panels.Add(Stack(row.Select(k => k.TrimStart('+')).Select(k => k == "layers" ? (RibbonItem)Layers(cats, intro, orientation) : Copy(src[k].button, k, src[k].intro, large ? RibbonItemSize.Large : RibbonItemSize.Standard, intro, orientation)).ToArray()));
                }
                tab.Panels.Add(Panel(group, panels.ToArray()));
            }
        }

        /// <summary>The layers button: a menu holding a copy of each category button that has
        /// a known icon.</summary>
        private static RibbonSplitButton Layers(List<RibbonButton> cats, string intro, Orientation o)
        {
            // Built from scratch on every call with its own copies of the category buttons, so no
            // menu item is shared between two places.
            var b = new RibbonSplitButton { Text = "שכבות\nSITE", ShowText = true, ShowImage = true, Size = RibbonItemSize.Large, Orientation = o };
            // With splitting off, the whole button opens the list rather than running a current
            // item.
            b.IsSplit = false;
            b.IsSynchronizedWithCurrentItem = false;  // it is not a selector
            b.ListStyle = RibbonSplitButtonListStyle.List;
            b.ToolTip = "שכבות SITE לפי נושא: בסיס, תחבורה, סביבה, נקודות ציון, ניתוח";
            // Recorded under the key layers so SetIcons and Relabel reach the menu button itself,
            // apart from its items.
            made.Add(("layers", b));
            var catIcon = new Dictionary<string, string>
            {
                ["בסיס"] = "cat-base", ["תחבורה"] = "cat-transport", ["סביבה"] = "cat-environment",
                ["נקודות ציון"] = "cat-poi", ["ניתוח"] = "cat-analysis"
            };
            // Only categories whose label matches a key below are copied, each under its category
            // icon key; the null guard keeps a text-less button from reaching ContainsKey, which
            // throws on a null key.
            foreach (var c in cats.Where(c => catIcon.ContainsKey(c.Text ?? "")))
                b.Items.Add(Copy(c, catIcon[c.Text!], c.Text!, RibbonItemSize.Standard, intro, Orientation.Horizontal));
            return b;
        }

        /// <summary>Sets the icons of every button made here from its key, for the given
        /// theme.</summary>
        public static void SetIcons(bool dark)
        {
            // Every recorded copy is reached, so a key placed in two spots gets both updated, each
            // with a 16 pixel small image and a 32 pixel large one.
            foreach (var (key, btn) in made)
            {
                btn.Image = Icons.Line(key, dark, 16);
                btn.LargeImage = Icons.Line(key, dark, 32);
            }
        }

        /// <summary>Renames one button on every copy of it. Handlers stay.</summary>
        public static void Relabel(string key, string text, string tip)
        {
            // Matching is by the icon key each copy was recorded with, so category items answer to
            // keys like cat-base, not to their labels; a key with no copy changes nothing.
            foreach (var (k, b) in made) if (k == key) { b.Text = text; b.ToolTip = tip; }
        }

        /// <summary>
        /// Makes a new button rather than reusing src, carrying its tooltip and parameter and
        /// wrapping its handler with the intro passed in; the copy is recorded under the icon key
        /// for later theme and label changes.
        /// </summary>
        private static RibbonButton Copy(RibbonButton src, string icon, string text, RibbonItemSize size, string intro, Orientation orientation)
        {
            var b = new RibbonButton
            {
                Text = text,
                ShowText = true, ShowImage = true,
                Size = size,
                Orientation = orientation,
                ToolTip = src.ToolTip,
                CommandParameter = src.CommandParameter,
                CommandHandler = PanelIntro.Wrap(intro, src.CommandHandler)
            };
            made.Add((icon, b));
            return b;
        }

        private static RibbonRowPanel Stack(params RibbonItem[] items)
        {
            // Each item is followed by a row break except the last, so three items give item,
            // break, item, break, item, one per line.
            var row = new RibbonRowPanel();
            for (var i = 0; i < items.Length; i++)
            {
                if (i > 0) row.Items.Add(new RibbonRowBreak());
                row.Items.Add(items[i]);
            }
            return row;
        }

        /// <summary>
        /// Wraps the given items in a titled panel source, keeping the order given.
        /// </summary>
        private static RibbonPanel Panel(string title, params RibbonItem[] items)
        {
            var src = new RibbonPanelSource { Title = title };
            foreach (var i in items) src.Items.Add(i);
            return new RibbonPanel { Source = src };
        }
    }
}
