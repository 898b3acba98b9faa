/*
 * Registers the modal ELVABEX_INSERT_FILE command, which simply calls InsertRun.Run.
 */
using Autodesk.AutoCAD.Runtime;

namespace Elvabex.Plugin;

public class InsertCommands
{
    [CommandMethod("ELVABEX", "ELVABEX_INSERT_FILE", CommandFlags.Modal)]
    public void InsertFileCmd() => InsertRun.Run();
}
