using System;
using System.Diagnostics;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>פתיחת כתובת בדפדפן ברירת המחדל, רק אם Search.SafeUrl מאשר אותה.</summary>
internal static class Browser
{
    public static void Open(string url)
    {
        var safe = Search.SafeUrl(url);
        if (safe is null) { Log.Write($"browser: refused {url}"); return; }
        try { Process.Start(new ProcessStartInfo(safe) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write($"browser: open {safe}: {ex.Message}"); }
    }
}
