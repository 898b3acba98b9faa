/*
 * Builds the path of the per-user data folder under roaming application data.
 */
using System;
using System.IO;

namespace Elvabex.Core
{
    public static class Folders
    {
        /// <summary>
        /// Recomputed on every read, and this property never creates the folder.
        /// </summary>
        public static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELVABEX-AutoCAD");
    }
}
