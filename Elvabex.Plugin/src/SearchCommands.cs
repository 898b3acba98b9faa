using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;
#pragma warning disable CA1416
using Elvabex.Core;

namespace Elvabex.Plugin;

public class SearchCommands
{
    [CommandMethod("ELVABEX", "ELVABEX_FIND", CommandFlags.Session)]
    public void Find() => SearchBar.Open();

    [CommandMethod("ELVABEX", "RTF", CommandFlags.Session)]     // the alias you actually type
    public void FindAlias() => SearchBar.Open();

    // What the palette calls when you press Enter. BeginCommand is only valid
    // from the document command loop, not from a WinForms event — so the text
    // box schedules *this* through SendStringToExecute and we run it here.
    [CommandMethod("ELVABEX", "ELVABEX_FIND_GO", CommandFlags.Modal)]
    public void Go() => SearchBar.Go();
}
