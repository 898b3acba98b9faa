using System.Collections.Generic;

namespace Elvabex.Plugin
{
    /// <summary>The buildings a picked square holds.</summary>
    internal sealed class BuildingPick
    {
        public string Error;                          // why there is none
        public string Layer;                          // the layer they were drawn on

        /// <summary>One list of (x, y) corners per closed polyline found there.</summary>
        public List<List<double[]>> Rings;

        /// <summary>One (corners, rotation) per AutoCAD block found there.</summary>
        public List<(double[] Corners, double Rot)> Blocks;
    }
}
