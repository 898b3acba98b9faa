/*
 * Plain data holder for one slide; Footer starts as an empty array, so readers need no null check
 * unless it is reassigned.
 */
using System.Collections.Generic;
using System.Net.Http;
using Tag = System.Collections.Generic.Dictionary<string, object>;
using List = System.Collections.Generic.List<object>;

namespace Elvabex.Core {
    // One slide: a title, a PNG image and footer lines.
    public sealed class PptSlide {
        public string Title;
        public byte[] Png;
        public string[] Footer = new string[0];
    }
}
