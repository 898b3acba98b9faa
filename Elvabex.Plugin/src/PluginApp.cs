using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Elvabex.Core;
using Exception = System.Exception;

namespace Elvabex.Plugin;

/// <summary>
/// Start-up of the plugin inside AutoCAD: the ribbon tab and the search shortcut. Nothing is done
/// when running in accoreconsole.
/// </summary>
public class PluginApp : IExtensionApplication
{
    public void Initialize()
    {
        if (System.Diagnostics.Process.GetCurrentProcess().ProcessName
            .Equals("accoreconsole", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        try
        {
            Log.Write($"start: plugin ELVABEX 0.10.4, AutoCAD {Application.Version}, .NET {Environment.Version}");
            Ribbon.Install();
            SearchBar.HookShortcut();
            MyTools.Init();
        }
        catch (Exception ex) { Log.Write("start failed: " + ex); ErrorReport.Send("elvabex", "start", ex.ToString()); }
    }

    public void Terminate() => Log.Write("stop");

    /// <summary>The gate in front of everything that reads R3. Returns whether the caller
    /// may go on in the same moment — signing in now, then working, with no second trip.</summary>
    internal static bool SignedIn()
    {
        if (R3.SignedIn) return true;
        try { Application.ShowModalWindow(new SiteWindow(Dark())); }
        catch (Exception ex) { Log.Write("sign-in window failed: " + ex.Message); }
        return R3.SignedIn;
    }

    /// <summary>Is the drawing's background dark right now?</summary>
    public static bool Dark()
    {
        try { return Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == 0; }
        catch { return true; }
    }
}

/// <summary>The ELVABEX_SITE command: opens the site window, and reports when it fails to open.</summary>
public class Commands
{
    [CommandMethod("ELVABEX", "ELVABEX_SITE",
        CommandFlags.Modal | CommandFlags.Session)]
    public void Site()
    {
        Log.Write("cmd: ELVABEX_SITE");
        try { Application.ShowModalWindow(new SiteWindow(PluginApp.Dark())); }
        catch (Exception ex)
        {
            Log.Write("ELVABEX_SITE failed: " + ex);
            ErrorReport.Send("elvabex", "ELVABEX_SITE", ex.ToString());
            Msg.Show("חלון SITE לא נפתח: " + ex.Message, "ELVABEX",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }

}
