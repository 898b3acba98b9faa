namespace Elvabex.Core;

/// <summary>ESRI shape types used here.</summary>
public enum ShpKind
{
    Point = 1,
    Line = 3,
    Polygon = 5
}
