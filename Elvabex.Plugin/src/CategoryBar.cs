using System;
using System.Collections.Generic;
using Autodesk.Windows;
using Elvabex.Core;

namespace Elvabex.Plugin;

// The bar's layer-category buttons: one per theme, each opening the layer bar
// filtered to that category. project/topo/background/analysis are special
// rows: the project, contours, the aerial image, or the analysis tools.
internal static class CategoryBar
{
    // id, command name, icon key and the registry category to fall back on.
    internal static readonly (string id, string cmd, string icon, string? fallback)[] Buttons =
    [
        ("project", "ELVABEX_SITE_PROJECT", "project", null),
        ("planning", "ELVABEX_SITE_PLANNING", "cat-plans", "בסיס"),
        ("cadastre", "ELVABEX_SITE_CADASTRE", "cat-base", "בסיס"),
        ("transport", "ELVABEX_SITE_TRANSPORT", "cat-transport", "תחבורה"),
        ("infra", "ELVABEX_SITE_INFRA", "cat-layers", "סביבה"),
        ("nature", "ELVABEX_SITE_NATURE", "cat-environment", "סביבה"),
        ("public", "ELVABEX_SITE_PUBLIC", "cat-poi", "נקודות ציון"),
        ("topo", "ELVABEX_SITE_TOPO", "contours", null),
        ("background", "ELVABEX_SITE_BACKGROUND", "aerial", null),
        ("analysis", "ELVABEX_SITE_ANALYSIS", "cat-analysis", null),
    ];

    static string Name(string id) =>
        Array.Find(SiteData.Themes, t => t.Id == id).Title ?? id;
    static readonly List<(string icon, RibbonButton btn)> made = [];

    public static RibbonPanel Panel()
    {
        var src = new RibbonPanelSource { Title = "שכבות SITE" };
        made.Clear();
        // Two to a row, a break every two buttons; the statistical map last,
        // on a row of its own.
        for (int i = 0; i < Buttons.Length; i++)
        {
            if (i > 0 && i % 2 == 0) src.Items.Add(new RibbonRowBreak());
            var (id, cmd, icon, _) = Buttons[i];
            var b = new RibbonButton
            {
                Text = Name(id), ShowText = true, ShowImage = true, Size = RibbonItemSize.Standard,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                ToolTip = "שכבות SITE: " + Name(id) + " (" + cmd + ")",
                CommandParameter = "_" + cmd + " ",
                CommandHandler = new Ribbon.Handler()
            };
            made.Add((icon, b));
            src.Items.Add(b);
        }
        src.Items.Add(new RibbonRowBreak());
        var stats = new RibbonButton
        {
            Text = "מפה סטטיסטית", ShowText = true, ShowImage = true, Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            ToolTip = "מפה סטטיסטית: אזורים סטטיסטיים של הלמ״ס בצבע לפי ערך (ELVABEX_STATS_MAP)",
            CommandParameter = "_ELVABEX_STATS_MAP ",
            CommandHandler = new Ribbon.Handler()
        };
        made.Add(("cat-analysis", stats));
        src.Items.Add(stats);
        return new RibbonPanel { Source = src };
    }

    // Button icons in the current ribbon theme.
    public static void SetIcons(bool dark)
    {
        foreach (var (icon, btn) in made)
        {
            btn.Image = Icons.Render(icon, dark);
            btn.LargeImage = Icons.Render(icon, dark, 32);
        }
    }

    // Opens the layer bar filtered to one theme; special rows: project (pull),
    // topo, background and analysis run their own commands.
    public static void Run(string id)
    {
        switch (id)
        {
            case "project":
                ProjectPull.Run(null);
                return;
            case "topo":
                ImportBar.Run("contours");
                return;
            case "background":
                ImportBar.Run("aerial");
                return;
            case "analysis":
                AnalysisRun.Run();
                return;
        }
        string fallback = Array.Find(Buttons, b => b.id == id).fallback;
        ImportBar.Run(id, Name(id), (out string e) => SiteData.ThemeView(SiteData.Registry(out e), id, fallback));
    }

    // The ribbon's layer search: a specific layer (layerId) opens the bar
    // preset to that layer; otherwise the whole category opens.
    public static void RunSearch(string category, string? layerId)
    {
        if (layerId == null)
        {
            // The analysis category runs its own tools; any other opens the bar.
            if (category == "ניתוח") { AnalysisRun.Run(); return; }
            ImportBar.Run(category, category, SiteData.Registry);
            return;
        }
        ImportBar.Run("search", "שכבות SITE", (out string e) => SiteData.ThemeView(
            SiteData.Registry(out e), "search", null, layerId), new PickerWindow.Preset
                { Layers = { layerId }, Auto = true });
    }

    // Category name → image key for the ribbon's selection list.
    static readonly Dictionary<string, string> CategoryIcons = new()
    {
        ["אישי"] = "cat-layers",
        ["מפה"] = "cat-map",
        ["תוכניות"] = "cat-plans",
        ["בסיס"] = "cat-base",
        ["תחבורה"] = "cat-transport",
        ["סביבה"] = "cat-environment",
        ["נקודות ציון"] = "cat-poi",
        ["ניתוח"] = "cat-analysis",
    };

    public static string? IconOf(string? category) =>
        category != null && CategoryIcons.TryGetValue(category, out var k) ? k : null;
}
