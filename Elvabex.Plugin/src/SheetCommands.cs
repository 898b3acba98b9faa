/*
 * Registers four AutoCAD commands in the ELVABEX group, each passing straight to SheetBar or
 * LibraryBar. ELVABEX_SHEET and ELVABEX_SHEETS accept the current pre-selection through
 * UsePickSet, while ELVABEX_BLOCKS and ELVABEX_EXPORT are modal.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>Commands the ribbon binds, plus the typed names that reach the same thing.</summary>
public class SheetCommands
{
    [CommandMethod("ELVABEX", "ELVABEX_SHEET", CommandFlags.UsePickSet)]
    public void SheetCmd() => SheetBar.Scene();

    [CommandMethod("ELVABEX", "ELVABEX_SHEETS", CommandFlags.UsePickSet)]
    public void SheetsCmd() => LibraryBar.Sheets();

    [CommandMethod("ELVABEX", "ELVABEX_BLOCKS", CommandFlags.Modal)]
    public void BlocksCmd() => LibraryBar.Blocks();

    [CommandMethod("ELVABEX", "ELVABEX_EXPORT", CommandFlags.Modal)]
    public void ExportCmd() => SheetBar.Export();
}
