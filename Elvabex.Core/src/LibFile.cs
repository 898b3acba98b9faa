namespace Elvabex.Core
{
    /// One drawing found in the library folder. Category is the subfolder it
    /// sits in, "" at the root.
    public sealed class LibFile
    {
        public string Path;
        public string Name;
        public string Category;
    }
}
