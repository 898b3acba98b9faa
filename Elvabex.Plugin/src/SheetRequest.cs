/*
 * Holds the parameters for building a sheet or scene. The defaults are landscape A3, scale 500,
 * and no centre.
 */
namespace Elvabex.Plugin;

/// <summary>פרמטרים לבניית גליון/סצנה.</summary>
internal sealed class SheetRequest
{
    public string Paper = "A3";
    public string Title;
    public bool Template;
    public double[]? Centre;
    public string Project = "";
    public bool Landscape = true;
    public int Scale = 500;
}
