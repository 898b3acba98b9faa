/*
 * Carries what sheet building produced: the layout name, viewport id, legend entries, plan, legend
 * cut count and notes.
 */
using System.Collections.Generic;

namespace Elvabex.Plugin;

/// <summary>מה שנבנה.</summary>
internal sealed class SheetResult
{
    public string? Layout;
    public Autodesk.AutoCAD.DatabaseServices.ObjectId Viewport;
    public List<string> Legend = new();
    public Elvabex.Core.SheetPlan? Plan;
    public int LegendCut;
    public List<string> Notes = new();
}
