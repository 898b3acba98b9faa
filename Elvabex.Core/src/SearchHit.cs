using System.Collections.Generic;

namespace Elvabex.Core
{
    /// <summary>One search result as the site sends it.</summary>
    public sealed class SearchHit
    {
        public string Kind, Id, Title, Subtitle = "", Category, Scope, Url, Description;
        public double Score;

        /// <summary>A source or project_item id names two things, "first:sub" (a source and its
        /// layer, a project and its item); Sub is null when the id has no second part.</summary>
        public (string First, string Sub) Split()
        {
            int at = Id.IndexOf(':');
            return at < 0 ? (Id, null) : (Id.Substring(0, at), Id.Substring(at + 1));
        }
    }

    /// <summary>What a search returns: the hits in the site's order and its warnings.</summary>
    public sealed class SearchAnswer
    {
        public readonly List<SearchHit> Hits = new List<SearchHit>();
        public readonly List<string> Warnings = new List<string>();
    }
}
