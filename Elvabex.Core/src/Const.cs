namespace Elvabex.Core;

/// <summary>The product version — the one place a version number is written.</summary>
public static class Version
{
    public const string Text = "0.10.4";
}

/// <summary>
/// This edition's identity, in one place: every string mentioning the
/// product reads it from here.
/// </summary>
public static class Edition
{
    /// <summary>Edition flag read by the surfaces that depend on it.</summary>
    public const bool Free = false;
    /// <summary>The product name a user sees: menu, dialogs, headers, help.</summary>
    public const string Name = "ELVABEX";
    /// <summary>The installation folder.</summary>
    public const string Folder = "ELVABEX-AutoCAD";
    /// <summary>Layer / group / command / global-variable prefix.</summary>
    public const string Prefix = "ELVABEX_";
    /// <summary>The placement group's name.</summary>
    public const string Group = "ELVABEX";
}
