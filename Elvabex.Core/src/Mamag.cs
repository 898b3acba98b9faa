using System.Collections.Generic;

namespace Elvabex.Core
{
    /// The pieces of a Mamag project: its layers with their graphics and
    /// features, its images, and notes gathered along the way.
    public sealed class MamagLayer
    {
        public string File, Name, Geom;
        public List<Feature> Features = new List<Feature>();
    }

    public sealed class MamagImage
    {
        public string File, Extension;
        public byte[] Bytes;
        public double[][] Frame;
    }

    public sealed class MamagPack
    {
        public List<MamagLayer> Layers = new List<MamagLayer>();
        public List<MamagImage> Images = new List<MamagImage>();
        public List<string> Notes = new List<string>();
    }
}
