/*
 * Passes a link through Search.SafeUrl and opens the result with the shell's default handler;
 * refused links and failures to open are only logged.
 */
using System.Diagnostics;
using Elvabex.Core;

namespace Elvabex.Plugin;

/** Open a link in the user's real browser, once, checked. */
internal static class Browser
{
    public static void Open(string url)
    {
        string? safe = Search.SafeUrl(url);
        if (safe == null)
        {
            Log.Write("browser: refused " + url);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(safe) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("browser: open " + safe + ": " + ex.Message);
        }
    }
}
