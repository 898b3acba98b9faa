using System.Collections.Generic;

namespace Elvabex.Core
{
    /// <summary>A project the user can pick, or the standing personal entry.</summary>
    public sealed class ProjectRef
    {
        public string Id, Name, City;
        public bool IsGlobal;
        public override string ToString() =>
            IsGlobal ? $"{Name} · אישי"
                : (string.IsNullOrEmpty(City) ? Name : $"{Name} · {City}");
    }

    /// <summary>One thing a pull can give you: ready, or not yet.</summary>
    public sealed class PullItem
    {
        public string Key, Group, Name, State, Reason;
        public int Count;
        public bool Ready => State == "ready";
    }

    /// <summary>What a project holds: what each pull can deliver (ready or not), and its files.</summary>
    public sealed class Manifest
    {
        public string ProjectId, Name;
        public double[] Origin;
        public List<PullItem> Items = new();
        public List<ProjectFile> Files = new();
    }

    public sealed class ProjectFile
    {
        public string Id, Filename;
        public long Size;
        public override string ToString() => $"{Filename} · {ProjectData.SizeText(Size)}";
    }

    /// <summary>One pulled table; RowsAcad is the drawing-units variant.</summary>
    public sealed class PullTable
    {
        public string Id, Title, TitleAcad;
        public List<List<string>> Rows = new();
        public List<List<string>> RowsAcad = new();
    }

    /// <summary>The last answer, together with its catalog.</summary>
    public sealed class Pulled
    {
        public Answer Answer;
        public Catalog Catalog;
    }
}
