namespace Elvabex.Core;

/// <summary>One variable of the statistics bank: its Hebrew name, its unit, where its figures come from, and its year.</summary>
public sealed class StatsVariable
{
    public string Id;
    public string Set;
    public string Name;          // the Hebrew name
    public string Unit;
    public string Source;        // where the figures come from
    public string Note;          // what the variable measures
    public int Year;

    public override string ToString() => $"{Name} ({Unit}, {Year})";
}

public sealed class StatsChoice
{
    public string Id;
    public string Name;
    public override string ToString() => Name;
}

public sealed class StatsCatalog
{
    public List<StatsVariable> Variables = new();
    public List<StatsChoice> Methods = new();
    public List<StatsChoice> Palettes = new();
    public int Min = 3, Max = 9, Default = 5;
    public double MaxSide;
    public bool Ready;
    public string Error;
}

/// <summary>What to read: one variable over a view's bbox or a polygon, with an optional city, the classing method, the
/// palette, the theme and the number of classes.</summary>
public sealed class StatsRequest
{
    public string Variable;
    public double[] Bbox;
    public List<double[]> Polygon;
    public string City;
    public string Method = "quantile";
    public string Palette = "mint";
    public string Theme = "light";
    public int Classes = 5;
}

/// <summary>What a read answers with: the drawable answer, its catalog, the number of classes and the variable.</summary>
public sealed class StatsMap
{
    public Answer Answer;
    public Catalog Catalog;
    public int Classes;
    public string Variable;
}
