// A plain stand-in of the CAD host's colour API for this project (not the real thing).
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod
{
    ByLayer = 0xC0,
    ByBlock = 0xC1,
    ByColor = 0xC2,
    ByAci = 0xC3,
}

/// <summary>A colour: ByLayer, ByBlock, an index colour (ACI) or a true colour.</summary>
public sealed class Color
{
    // The nearest index colour of a true colour is looked up among the first nine.
    private static readonly (short Index, byte R, byte G, byte B)[] Basic =
    {
        (1, 255, 0, 0), (2, 255, 255, 0), (3, 0, 255, 0), (4, 0, 255, 255), (5, 0, 0, 255),
        (6, 255, 0, 255), (7, 255, 255, 255), (8, 128, 128, 128), (9, 192, 192, 192),
    };

    public ColorMethod ColorMethod { get; }
    private readonly short index;
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }

    private Color(ColorMethod method, short index, byte r, byte g, byte b)
    {
        ColorMethod = method;
        this.index = index;
        Red = r; Green = g; Blue = b;
    }

    public static Color FromColorIndex(ColorMethod method, short index) => method switch
    {
        ColorMethod.ByLayer => new(method, 256, 0, 0, 0),
        ColorMethod.ByBlock => new(method, 0, 0, 0, 0),
        _ when index == 256 => new(ColorMethod.ByLayer, 256, 0, 0, 0),
        _ when index == 0 => new(ColorMethod.ByBlock, 0, 0, 0, 0),
        _ => new(ColorMethod.ByAci, index, 0, 0, 0),
    };

    public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, 0, red, green, blue);

    public short ColorIndex => ColorMethod != ColorMethod.ByColor ? index
        : Basic.OrderBy(c => (c.R - Red) * (c.R - Red) + (c.G - Green) * (c.G - Green) + (c.B - Blue) * (c.B - Blue)).First().Index;
}

public enum TransparencyMethod
{
    ByLayer = 0,
    ByAlpha = 2,
}

public readonly struct Transparency
{
    public TransparencyMethod TransparencyMethod { get; }
    public byte Alpha { get; }
    public Transparency(byte alpha) { TransparencyMethod = TransparencyMethod.ByAlpha; Alpha = alpha; }
    public Transparency(TransparencyMethod method) { TransparencyMethod = method; Alpha = 255; }
}
