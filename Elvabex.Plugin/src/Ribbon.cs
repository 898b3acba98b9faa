/*
 * Builds the ELVABEX ribbon tab and keeps it present and themed. Install adds the tab at once if
 * the ribbon exists, or otherwise waits on ItemInitialized until it does. Later, a workspace
 * switch calls Add again and a colour-theme change re-renders the icons. Add returns early when a
 * tab with this id is already there, keeps the SITE button in a static field, builds the panels
 * from the other tools and then sets every icon. The SITE button's Handler sends the button's
 * command string to the active document.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Elvabex.Core;
using Exception = System.Exception;

namespace Elvabex.Plugin;

/// <summary>A single ELVABEX tab on the ribbon: the SITE button and the panels of the other tools.</summary>
internal static class Ribbon
{
    /// <summary>
    /// Add searches for this id, so calling it again never adds a second tab.
    /// </summary>
    private const string TabId = "ELVABEX_TAB";
    /// <summary>
    /// Holds the SITE button from the last Add. SetIcon does nothing while it is null, which is the
    /// case until a tab has been built.
    /// </summary>
    private static RibbonButton? site;

    public static void Install()
    {
        // At load time the ribbon may not exist yet; in that case OnItem finishes the job later.
        if (ComponentManager.Ribbon is null)
            ComponentManager.ItemInitialized += OnItem;
        else
            Add();

        Application.SystemVariableChanged += (_, e) =>
        {
            // Add rebuilds only if the tab id is no longer found.
            if (e.Name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase)) Add(); // switching away removes our tab
            else if (e.Name.Equals("COLORTHEME", StringComparison.OrdinalIgnoreCase)) SetIcon();
        };
    }

    private static void OnItem(object? sender, EventArgs e)
    {
        if (ComponentManager.Ribbon is null) return;
        // Unsubscribes only once the ribbon exists, so earlier notifications keep waiting and this
        // path calls Add once.
        ComponentManager.ItemInitialized -= OnItem;
        Add();
    }

    private static void Add()
    {
        var ribbon = ComponentManager.Ribbon;
        if (ribbon is null || ribbon.FindTab(TabId) is not null) return;

        // The leading underscore asks for the global command name, and the trailing space ends the
        // command as Enter would.
        var button = new RibbonButton
        {
            Text = "SITE",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            ToolTip = "SITE: התחברות ל-ELVABEX ויתרת הקיובים (ELVABEX_SITE)",
            CommandParameter = "_ELVABEX_SITE ",
            CommandHandler = new Handler(),
        };
        site = button;

        var panel = new RibbonPanelSource { Title = "SITE" };
        panel.Items.Add(button);
        panel.Items.Add(InfoRun.Button());
        panel.Items.Add(CoordRun.Button());

        var tab = new RibbonTab { Title = "ELVABEX", Id = TabId };
        tab.Panels.Add(new RibbonPanel { Source = panel });
        tab.Panels.Add(SearchBar.Panel());
        tab.Panels.Add(ImportBar.Panel());
        tab.Panels.Add(InsertRun.Panel());
        tab.Panels.Add(CategoryBar.Panel());
        tab.Panels.Add(ProjectPull.Panel());
        tab.Panels.Add(SheetBar.Panel());
        tab.Panels.Add(AiRun.Panel());
        ribbon.Tabs.Add(tab);
        // Runs after site is assigned; otherwise SetIcon would return without drawing anything.
        SetIcon();
        Log.Write("ribbon: tab added");
    }

    private static void SetIcon()
    {
        if (site is null) return;
        try
        {
            // The theme is read once and passed to every tool, so all icons match. The SITE button
            // gets a 16 px small image and a 32 px large one.
            bool dark = PluginApp.Dark();
            site.Image = Icons.Render("site", dark, 16);
            site.LargeImage = Icons.Render("site", dark, 32);
            InfoRun.SetIcon(dark);
            ImportBar.SetIcons(dark);
            InsertRun.SetIcon(dark);
            CategoryBar.SetIcons(dark);
            ProjectPull.SetIcon(dark);
            SearchBar.SetIcon(dark);
            SheetBar.SetIcons(dark);
            AiRun.SetIcon(dark);
        }
        catch (Exception ex) { Log.Write("ribbon: icon " + ex.Message); }
    }

    internal sealed class Handler : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? p) => true;
        public void Execute(object? p)
        {
            // The command string comes from the button passed in. Nothing is sent if the parameter
            // is not a RibbonButton with a string, or if no document is active.
            var text = (p as RibbonButton)?.CommandParameter as string;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (text is not null && doc is not null) doc.SendStringToExecute(text, true, false, false);
        }
    }
}
