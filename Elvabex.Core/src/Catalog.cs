/*
 * Plain data types for a catalog of sources and their sublayers and the plans found for an area.
 * They also hold an extraction request and the answer built from it. Catalog looks up a source or
 * a sublayer by exact id, and a SubLayer picks its light or dark Style by palette name. Most
 * fields are public and mutable, and most lists start empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elvabex.Core
{
    public sealed class Style
    {
        /// <summary>
        /// Pattern starts as "SOLID", while Stroke and Fill start null.
        /// </summary>
        public string Stroke, Fill, Pattern = "SOLID";
        public double LwMm;
        public double WidthM;
        public int Transparency;
        public double PatternAngle;
        public string Linetype, Glyph;
    }

    public sealed class SubLayer
    {
        public string Id, Name, Geom;
        public bool Default, Labels;
        public double MaxSide;
        public Style Light, Dark;
        public string Group, Unavailable, Origin;
        public bool FillOnly;
        /// <summary>
        /// A sublayer counts as available unless something sets this to false.
        /// </summary>
        public bool Available = true;
        public string Theme, Sub;

        /// <summary>
        /// Only the exact, case-sensitive string "dark" selects Dark. Any other value, null
        /// included, gets Light.
        /// </summary>
        public Style For(string palette) { return palette == "dark" ? Dark : Light; }
    }

    public sealed class Item
    {
        public string Id, Name, Status, Note;
    }

    public sealed class Option
    {
        public string Id, Name; public bool Default;
    }

    public sealed class Source
    {
        public string Id, Name, Status, DataDate, Note, Error;
        public bool Ready, Stale;
        public int IntervalDefault;
        /// <summary>
        /// True only when Status equals "live" exactly. A null or differently cased status gives
        /// false.
        /// </summary>
        public bool Live => Status == "live";
        public List<string> Area = new List<string>();
        public List<SubLayer> Layers = new List<SubLayer>();
        public List<Item> Items = new List<Item>();
        public List<Option> Options = new List<Option>();
        public List<int> Intervals = new List<int>();
    }

    public sealed class Catalog
    {
        public List<Source> Sources = new List<Source>();

        /// <summary>
        /// Returns the first source whose Id matches exactly, or null if none does.
        /// </summary>
        public Source Find(string id) { return Sources.FirstOrDefault(s => s.Id == id); }
        /// <summary>
        /// Scans sources in list order and each source's layers in order, so if two sublayers share
        /// an id the earliest wins. Returns null when no id matches.
        /// </summary>
        public SubLayer Layer(string id)
        {
            foreach (var s in Sources)
                foreach (var l in s.Layers)
                    if (l.Id == id) return l;
            return null;
        }
    }

    public sealed class Feature
    {
        public string Id, Label, LabelAcad;
        public List<List<double[]>> Rings;
        public List<double[]> Path;
        public double[] Point;
        public double[] LabelPt;
        public double LabelAngle;
        /// <summary>
        /// Starts at 1, an unscaled label.
        /// </summary>
        public double LabelScale = 1;
        public int Order;
        public string FillColor;
        public List<string> Stripes = new List<string>();
        public List<KeyValuePair<string, string>> Props = new List<KeyValuePair<string, string>>();
    }

    public sealed class AnswerLayer
    {
        public string Id, Source;
        public List<Feature> Features = new List<Feature>();
    }

    public sealed class Answer
    {
        public List<AnswerLayer> Layers = new List<AnswerLayer>();
        public List<PullTable> Tables = new List<PullTable>();
        public List<string> Attribution = new List<string>();
        public List<string> AttributionAcad = new List<string>();
        public List<string> Warnings = new List<string>();
        public List<string> WarningsAcad = new List<string>();
        public double[] Bbox;
        public double TextHeight;
        /// <summary>
        /// Sums the feature counts of all layers anew on every read, so it is 0 for an answer with
        /// no layers.
        /// </summary>
        public int Count => Layers.Sum(l => l.Features.Count);
    }

    public sealed class Plan
    {
        /// <summary>
        /// Anchored at the start after optional whitespace. It matches when the number begins with
        /// one of the listed prefixes, whose quoted forms are accepted with either a straight
        /// double quote or the typographic mark.
        /// </summary>
        static readonly Regex NationalNumber = new Regex(@"^\s*(תמא|תתל|תממ|תמ""א|תמ״א|תמ""מ|תמ״מ)");

        public string Number, Name, NameAcad, Status, Date, Kind, Url;
        public bool Approved, EdgeOnly, Huge;
        public double Area;

        /// <summary>A national or district plan, told by its number or its kind.</summary>
        public static bool IsNational(string number, string kind)
            => (number != null && NationalNumber.IsMatch(number))
                || (kind != null && (kind.Contains("ארצית") || kind.Contains("מחוזית")));

        /// <summary>
        /// Either test is enough. A null Number or Kind just skips its own test.
        /// </summary>
        public bool National => IsNational(Number, Kind);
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
        public List<string> Layers = new List<string>();
        /// <summary>
        /// Requests are limited to approved plans unless the caller clears this.
        /// </summary>
        public bool ApprovedOnly = true;
        public int IntervalM;
    }
}
