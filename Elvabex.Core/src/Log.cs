using System;
using System.IO;

namespace Elvabex.Core
{
    /// One log for the whole toolset, instead of every program growing its own
    /// invisible one. Safe to write from several threads at once.
    public static class Log
    {
        static readonly object Gate = new object();
        const long MaxBytes = 512 * 1024;

        public static string FilePath =>
            PathOverride ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ELVABEX-AutoCAD", "elvabex.log");

        /// Where writes go instead, when set.
        public static string PathOverride;

        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    var info = new FileInfo(FilePath);
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        // Keep the newer half rather than deleting everything:
                        // the entry that explains today's failure is at the end.
                        string all = File.ReadAllText(FilePath);
                        File.WriteAllText(FilePath, all.Substring(all.Length / 2));
                    }
                    File.AppendAllText(FilePath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " +
                        line.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                }
            }
            catch { /* logging must never break the tool it is reporting on */ }
        }
    }
}
