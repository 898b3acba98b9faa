/*
 * Plain data holders for statistical maps: a catalog of variables, methods and palettes with
 * limits on the class count, a request choosing one of each over a bbox or a polygon, and the
 * result pairing an Answer with its Catalog.
 */
using System.Collections.Generic;

namespace Elvabex.Core
{
    public sealed class StatsVariable
    {
        public string Id, Set, Name, Unit, Source, Note;
        public int Year;
        /// <summary>
        /// Shows the name, then the unit and year in parentheses; a zero Year shows as 0.
        /// </summary>
        public override string ToString() => Name + " (" + Unit + ", " + Year + ")";
    }

    public sealed class StatsChoice
    {
        public string Id, Name;
        public override string ToString() => Name;
    }

    /// <summary>What the site says it can colour: its variables, methods,
    /// palettes and range of classes.</summary>
    public sealed class StatsCatalog
    {
        public bool Ready;
        public string Error;
        public double MaxSide;
        public List<StatsVariable> Variables = new List<StatsVariable>();
        public List<StatsChoice> Methods = new List<StatsChoice>();
        public List<StatsChoice> Palettes = new List<StatsChoice>();
        /// <summary>
        /// Class-count limits start at 3 to 9, with 5 preselected.
        /// </summary>
        public int Min = 3, Max = 9, Default = 5;
    }

    /// <summary>A request for the site's statistical map over a bbox or a
    /// traced area.</summary>
    public sealed class StatsRequest
    {
        public string Variable;
        public double[] Bbox;
        public List<double[]> Polygon;
        public string City;
        /// <summary>
        /// A new request starts as quantile, mint, light theme and five classes.
        /// </summary>
        public string Method = "quantile", Palette = "mint", Theme = "light";
        public int Classes = 5;
    }

    /// <summary>What comes back: the answer to draw, with its catalog and
    /// number of classes.</summary>
    public sealed class StatsMap
    {
        public Answer Answer;
        public Catalog Catalog;
        public int Classes;
        public string Variable;
    }
}
