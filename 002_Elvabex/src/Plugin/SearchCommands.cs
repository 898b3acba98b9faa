/*
 * Registers three commands in the RTPTF group: two names that open the search bar in session
 * context, and one modal command that runs its result.
 */
using Autodesk.AutoCAD.Runtime;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>
/// Commands that open the search bar, under a long name and a short alias, and run its result.
/// </summary>
public class SearchCommands
{
    [CommandMethod("RTPTF", "RTPTF_FIND", CommandFlags.Session)]
    public void Find() => SearchBar.Open();

    [CommandMethod("RTPTF", "RTFF", CommandFlags.Session)]
    public void FindAlias() => SearchBar.Open();

    [CommandMethod("RTPTF", "RTPTF_FIND_GO", CommandFlags.Modal)]
    public void Go() => SearchBar.Go();
}
