/*
 * Registers the add-in's import commands in the RTPTF command group. Each modal command only hands
 * a layer id to ImportBar.Run, or opens the local shapefile import through ImportBar.RunShp.
 */
using Autodesk.AutoCAD.Runtime;

namespace Elvabex.Plugin;

public class ImportCommands
{
    [CommandMethod("RTPTF", "RTPTF_PARCELS", CommandFlags.Modal)]
    public void Parcels() => ImportBar.Run("parcels");

    [CommandMethod("RTPTF", "RTPTF_PLANS", CommandFlags.Modal)]
    public void Plans() => ImportBar.Run("plans");

    [CommandMethod("RTPTF", "RTPTF_BUILDINGS", CommandFlags.Modal)]
    public void Buildings() => ImportBar.Run("buildings");

    [CommandMethod("RTPTF", "RTPTF_ROADS", CommandFlags.Modal)]
    public void Roads() => ImportBar.Run("roads");

    [CommandMethod("RTPTF", "RTPTF_CONTOURS", CommandFlags.Modal)]
    public void Contours() => ImportBar.Run("contours");

    [CommandMethod("RTPTF", "RTPTF_AERIAL", CommandFlags.Modal)]
    public void Aerial() => ImportBar.Run("aerial");

    /// <summary>
    /// The only command that needs no server layer id; it goes straight to the file dialog.
    /// </summary>
    [CommandMethod("RTPTF", "RTPTF_IMPORT_SHP", CommandFlags.Modal)]
    public void ImportShp() => ImportBar.RunShp();
}
