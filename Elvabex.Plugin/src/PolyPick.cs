using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AdWin = Autodesk.Windows;
using Elvabex.Core;
using WpfWindow = System.Windows.Window;

namespace Elvabex.Plugin;

/// <summary>
/// Result of a polyline pick: the picked points, or an error message.
/// </summary>
internal sealed class PolyPick
{
    public List<double[]>? Points;
    public string? Error;
}
