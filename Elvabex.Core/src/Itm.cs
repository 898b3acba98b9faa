using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Elvabex.Core;

/// <summary>
/// Israeli TM Grid (ITM) arithmetic. A drawing point is its ITM point plus the drawing's offset.
/// </summary>
public static class Itm
{
    /// <summary>Where a drawing's data goes: by the offset it already stores, at offset 0,0
    /// (written to the drawing), or not settled yet, so the user is asked.</summary>
    public enum Placement { Stored, ViewCentre, SiteOrigin, Ask }

    /// <summary>What a typed place is: coordinates, an address or a gush/helka, or an error.</summary>
    public sealed class Place
    {
        public string Error;
        public double[] Xy;
        public string Address;
        public int Gush, Helka;
    }

    private static readonly Regex Parcel = new Regex(@"^(\d+)\s*/\s*(\d+)$");
    private static readonly Regex Pair = new Regex(@"^(-?\d+(?:\.\d+)?)\s*[,;\s]\s*(-?\d+(?:\.\d+)?)$");

    public static double[] ToItm(double[] p, double[] off) => new[] { p[0] - off[0], p[1] - off[1] };

    public static double[] FromItm(double[] itm, double[] off) => new[] { itm[0] + off[0], itm[1] + off[1] };

    /// <summary>A drawing box [minX, minY, maxX, maxY] in ITM.</summary>
    public static double[] BoxToItm(double[] box, double[] off) =>
        new[] { box[0] - off[0], box[1] - off[1], box[2] - off[0], box[3] - off[1] };

    /// <summary>[minX, minY, maxX, maxY] of the points.</summary>
    public static double[] BboxOf(IEnumerable<double[]> points)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in points)
        {
            x0 = Math.Min(x0, p[0]); y0 = Math.Min(y0, p[1]);
            x1 = Math.Max(x1, p[0]); y1 = Math.Max(y1, p[1]);
        }
        return new[] { x0, y0, x1, y1 };
    }

    /// <summary>Inside the country's ITM extent: X 100000–300000, Y 350000–820000.</summary>
    public static bool InIsrael(double x, double y) => x >= 100000 && x <= 300000 && y >= 350000 && y <= 820000;

    /// <summary>The square of the given half side around a point.</summary>
    public static double[] Around(double[] xy, double metres) =>
        new[] { xy[0] - metres, xy[1] - metres, xy[0] + metres, xy[1] + metres };

    /// <summary>"6216/45" is a gush and helka, two numbers are ITM X,Y, anything else an address.</summary>
    public static Place ParsePlace(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return new Place { Error = "כתבו איפה: כתובת, גוש/חלקה (6216/45) או X,Y ברשת ישראל." };

        var m = Parcel.Match(t);
        if (m.Success)
        {
            if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var gush)
                || !int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var helka)
                || gush == 0 || helka == 0)
                return new Place { Error = "מספר גוש או חלקה לא תקין." };
            return new Place { Gush = gush, Helka = helka };
        }

        if (Pair.IsMatch(t))
        {
            var xy = Align.ParseItm(t);          // null outside Israel's grid
            return xy == null ? new Place { Error = "הקואורדינטות לא בישראל ברשת ישראל (X 100000–300000, Y 350000–820000)." }
                              : new Place { Xy = xy };
        }

        return new Place { Address = t };
    }

    /// <summary>Null when the box fits the layer's largest side (0 = no limit); otherwise why not.</summary>
    public static string SideCheck(double[] box, double maxSide, string layerName)
    {
        var side = Math.Max(box[2] - box[0], box[3] - box[1]);
        if (maxSide <= 0 || side <= maxSide) return null;
        return "האזור גדול מדי לשכבה " + layerName + ": עד " + maxSide.ToString("N0", CultureInfo.InvariantCulture) +
               " מטר לצלע, והאזור " + side.ToString("N0", CultureInfo.InvariantCulture) + " מטר. הקטינו את האזור.";
    }

    /// <summary>A stored offset is kept. Without one, a drawing whose view already sits on the grid takes
    /// offset 0,0; an empty drawing off the grid is placed where the site says; any other drawing is not
    /// ITM, so the user is asked.</summary>
    public static Placement Decide(bool hasStoredOffset, bool drawingEmpty, double[] viewCentre)
    {
        if (hasStoredOffset) return Placement.Stored;
        if (viewCentre != null && InIsrael(viewCentre[0], viewCentre[1])) return Placement.ViewCentre;
        return drawingEmpty ? Placement.SiteOrigin : Placement.Ask;
    }
}
