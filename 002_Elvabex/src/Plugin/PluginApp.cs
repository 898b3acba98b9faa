/*
 * Starts the plug-in when AutoCAD loads it. Outside the console it logs the versions and installs
 * the ribbon, the search shortcut, the tools and the update check; any failure is logged and
 * reported rather than stopping AutoCAD. It also gives helpers for the sign-in window and the
 * colour theme, and a command that opens the site window.
 */
using System.Diagnostics;
using Elvabex.Core;

namespace Elvabex.Plugin;

/** The plug-in's life: makes the tab when AutoCAD comes up. */
public class PluginApp : IExtensionApplication
{
    public void Initialize()
    {
        // accoreconsole runs without a user interface, so nothing is installed there.
        if (Process.GetCurrentProcess().ProcessName
                .Equals("accoreconsole", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            Log.Write("start: plugin ELVABEX 0.10.6" +
                ", AutoCAD " + Application.Version + ", .NET " + Environment.Version);
            Ribbon.Install();
            SearchBar.HookShortcut();
            MyTools.Init();
            FreeBar.StartUpdateCheck();
        }
        catch (Exception ex)
        {
            Log.Write("start failed: " + ex);
            ErrorReport.Send("elvabex", "start", ex.ToString());
        }
    }

    public void Terminate() => Log.Write("stop");

    /// <summary>
    /// Shows the site window only when the user is not signed in, then reads the state again, so it
    /// returns true only if signing in happened there; a window failure is logged and counts as not
    /// signed in.
    /// </summary>
    internal static bool SignedIn()
    {
        if (R3.SignedIn)
        {
            return true;
        }

        try
        {
            Application.ShowModalWindow(new SiteWindow(Dark()));
        }
        catch (Exception ex)
        {
            Log.Write("sign-in window failed: " + ex.Message);
        }

        return R3.SignedIn;
    }

    public static bool Dark()
    {
        try
        {
            // COLORTHEME 0 is the dark theme; if the variable can't be read, dark is assumed.
            return Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == 0;
        }
        catch
        {
            return true;
        }
    }
}

/** The RTPTF_ command line, for people who type. */
public class Commands
{
    /// <summary>
    /// CommandFlags.Session runs the command in the application context rather than in a single
    /// document's.
    /// </summary>
    [CommandMethod("RTPTF", "RTPTF_SITE", CommandFlags.Session)]
    public void Site()
    {
        Log.Write("cmd: ELVABEX_SITE");
        try
        {
            Application.ShowModalWindow(new SiteWindow(PluginApp.Dark()));
        }
        catch (Exception ex)
        {
            Log.Write("ELVABEX_SITE failed: " + ex);
            ErrorReport.Send("elvabex", "ELVABEX_SITE", ex.ToString());
            Msg.Show("חלון SITE לא נפתח: " + ex.Message,
                "ELVABEX", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
