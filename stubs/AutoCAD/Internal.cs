// A plain stand-in of the CAD host's internal utilities for this project (not the real thing).
namespace Autodesk.AutoCAD.Internal;

public static class Utils
{
    /// <summary>There is no drawing view to focus here: does nothing.</summary>
    public static void SetFocusToDwgView() { }
}
