/*
 * Builds the toolset's per-user folder path inside the roaming application data folder.
 */
using System;
using System.IO;

namespace Elvabex.Core
{
    /// The toolset's per-user data folder.
    public static class Folders
    {
        /// <summary>
        /// Rebuilt on each read and never created here; Library uses it when SettingsDir is null.
        /// </summary>
        public static string Data =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ELVABEX-AutoCAD");
    }
}
