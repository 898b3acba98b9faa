using System.Collections.Generic;

namespace Elvabex.Core
{
    /// <summary>
    /// One analyzer as the server's catalog offers it: an id the server knows,
    /// a Hebrew ribbon name, and — when it cannot be used — the Hebrew reason it is shown
    /// greyed out.
    /// </summary>
    public sealed class AnalysisKind
    {
        public string Id;          // the server's key
        public string Name;        // Hebrew, ribbon label
        public string Error;       // Hebrew tooltip reason when not clickable; null = enabled
        public bool Available;     // the server names this tool; false keeps the tile greyed out
        public override string ToString() => Name;
    }

    /// <summary>
    /// The analyzer catalog the control palette renders from: which tiles exist and their
    /// ready-made Hebrew pickers.
    /// </summary>
    public sealed class AnalysisCatalog
    {
        public List<AnalysisKind> Kinds = new List<AnalysisKind>();
        public List<StatsChoice> SlopePresets = new List<StatsChoice>();
        public List<StatsChoice> Targets = new List<StatsChoice>();
        public double MaxSide = 2000, MaxRadius = 2000;               // metres
    }

    /// <summary>
    /// One analyzer round: which tool, its parameters, and the selection — an outline
    /// (bbox + polygon vertices), a point, or an ordered path.
    /// </summary>
    public sealed class AnalysisRequest
    {
        public string Kind;                          // analyzer id
        public double[] Bbox;                        // axis-aligned outline (minX,minY,maxX,maxY)
        public List<double[]> Polygon;               // the outline's own points
        public double[] Point;                       // a point
        public List<double[]> Points;                // an ordered path
        public string Theme = "light";
        public Dictionary<string, object> Params = new Dictionary<string, object>();
    }

    /// <summary>
    /// A server analyzer's answer: geometry to draw on its own layer, messages for the output
    /// window, or an image to place within its bbox.
    /// </summary>
    public sealed class AnalysisResult
    {
        public string Kind;          // the result's kind
        public string Name;          // the analyzer's Hebrew name
        public string Summary = "";  // conclusion + parameters used
        public Answer Answer;        // the analyzer's messages + paths; null for an image result
        public Catalog Catalog;      // category colours → layer colours; null for an image result
        public byte[] Image;         // raw image bytes
        public double[] ImageBbox;   // xmin,ymin,xmax,ymax the image belongs in
        public string ImageLayer;    // layer the image is placed on
    }
}
