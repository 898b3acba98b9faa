/*
 * Holds the data objects the add-in fills and reads, with little behaviour of their own. A Catalog
 * lists Sources, each carrying SubLayers whose Light or Dark Style is picked by palette name,
 * along with items, options and intervals; Catalog finds sources and sub-layers by id. An
 * ExtractRequest names a box or polygon, plan numbers and layer ids, while an Answer holds
 * AnswerLayers of Features together with tables, attribution and warnings. Plan and PlanList
 * describe plans, and Plan tells national or district plans apart by number prefix or by kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;


namespace Elvabex.Core


{
    public sealed class Style
    {
        public string Stroke;
        public string Fill;
        public double LwMm;
        public int Transparency;
        public double PatternAngle;
        public string Linetype;
        public string Glyph;
        /// <summary>
        /// Starts as SOLID, while every other member starts null or zero.
        /// </summary>
        public string Pattern = "SOLID";
    }

    /// <summary>One named sub-layer of a source and how to draw it.</summary>
    public sealed class SubLayer
    {
        public string Id;
        public string Name;
        public string Geom;
        public bool Default;
        public bool Labels;
        public double MaxSide;
        public Style Light;
        public Style Dark;
        public string Group;
        public string Unavailable;
        public bool FillOnly;
        /// <summary>
        /// Starts true, while the other flags start false.
        /// </summary>
        public bool Available = true;

        /// <summary>
        /// Any palette other than exactly "dark", null included, gets the Light style.
        /// </summary>
        public Style For(string palette) => palette == "dark" ? Dark : Light;
    }

    public sealed class Item
    {
        public string Id;
        public string Name;
        public string Status;
        public string Note;
    }

    public sealed class Option
    {
        public string Id;
        public string Name;
        public bool Default;
    }

    public sealed class Source
    {
        public string Id;
        public string Name;
        public string Status;
        public string DataDate;
        public string Note;
        public string Error;
        public bool Ready;
        public bool Stale;
        public int IntervalDefault;
        public List<string> Area = new List<string>();
        public List<SubLayer> Layers = new List<SubLayer>();
        public List<Item> Items = new List<Item>();
        public List<Option> Options = new List<Option>();
        public List<int> Intervals = new List<int>();

        /// <summary>
        /// Exact, case-sensitive match on the status text.
        /// </summary>
        public bool Live => Status == "live";
    }

    public sealed class Catalog
    {
        public List<Source> Sources = new List<Source>();

        /// <summary>
        /// Returns the first source with that id, or null when none matches.
        /// </summary>
        public Source Find(string id) => Sources.FirstOrDefault(s => s.Id == id);

        /// <summary>
        /// Looks through every source's sub-layers in list order, so when two sources share a layer
        /// id the earlier source wins; null when none matches.
        /// </summary>
        public SubLayer Layer(string id) =>
            Sources.SelectMany(s => s.Layers).FirstOrDefault(l => l.Id == id);
    }

    public sealed class Feature
    {
        public string Id;
        public string Label;
        public string LabelAcad;
        public string FillColor;
        public List<List<double[]>> Rings;
        public List<double[]> Path;
        public double[] Point;
        public double[] LabelPt;
        public double LabelAngle;
        public int Order;
        /// <summary>
        /// Starts at 1, unlike the other numbers, which start at 0.
        /// </summary>
        public double LabelScale = 1;
        public List<string> Stripes = new List<string>();
        public List<KeyValuePair<string, string>> Props = new List<KeyValuePair<string, string>>();
    }

    public sealed class AnswerLayer
    {
        public string Id;
        public string Source;
        public List<Feature> Features = new List<Feature>();
    }

    public sealed class Answer
    {
        public double[] Bbox;
        public double TextHeight;
        public List<AnswerLayer> Layers = new List<AnswerLayer>();
        public List<PullTable> Tables = new List<PullTable>();
        public List<string> Attribution = new List<string>();
        public List<string> AttributionAcad = new List<string>();
        public List<string> Warnings = new List<string>();
        public List<string> WarningsAcad = new List<string>();

        /// <summary>
        /// Sums the features over all layers, counted again on every read.
        /// </summary>
        public int Count => Layers.Sum(l => l.Features.Count);
    }

    public sealed class Plan
    {
        public string Number;
        public string Name;
        public string NameAcad;
        public string Status;
        public string Date;
        public string Kind;
        public string Url;
        public bool Approved;
        public bool EdgeOnly;
        public bool Huge;
        public double Area;

        /// <summary>
        /// Worked out again from Number and Kind on every read.
        /// </summary>
        public bool National => IsNational(Number, Kind);

        /// <summary>A national or district plan, by its number prefix or its kind.</summary>
        public static bool IsNational(string number, string kind) =>
            number != null && NationalNumber.IsMatch(number)
            || kind != null && (kind.Contains("ארצית") || kind.Contains("מחוזית"));

        /// <summary>
        /// Anchored at the start after optional blanks, with alternatives for both an ASCII double
        /// quote and the gershayim sign; a match on either the number or the kind is enough, and a
        /// null value never matches.
        /// </summary>
        static readonly Regex NationalNumber = new Regex("^\\s*(תמא|תתל|תממ|תמ\"א|תמ״א|תמ\"מ|תמ״מ)");
    }

    public sealed class PlanList
    {
        public List<Plan> Plans = new List<Plan>();
        public List<string> Warnings = new List<string>();
    }

    public sealed class Located
    {
        public double[] Point;
        public double[] Bbox;
        public string Label;
    }

    public sealed class ExtractRequest
    {
        public double[] Bbox;
        public List<double[]> Polygon;
        public List<string> PlanNumbers;
        public int IntervalM;
        public List<string> Layers = new List<string>();
        /// <summary>
        /// Starts true, while Layers starts empty and the area fields start null.
        /// </summary>
        public bool ApprovedOnly = true;
    }
}
