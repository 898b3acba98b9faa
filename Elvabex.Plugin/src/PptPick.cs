/*
 * PptPick holds a title, a layout name and a window; PptResult holds a slide count and error
 * texts.
 */
using System.Collections.Generic;

namespace Elvabex.Plugin;

internal sealed class PptPick
{
    public string? Title;
    public string? Layout;
    public double[]? Window;
}

internal sealed class PptResult
{
    public int Slides;
    public List<string> Errors = new List<string>();
}
