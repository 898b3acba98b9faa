using System;
using System.Collections.Generic;
using System.IO;

namespace Elvabex.Core
{
    // Inserting a file from outside the document as a symbol: what kind the file is, whether it
    // goes in at all, and the names it gets. No document is touched here.
    public static class InsertFile
    {
        public enum Kind
        {
            Raster,
            Convert,
            Pdf,
            Dwf, Dgn,
            Dwg,
            Svg,
            Unsupported,
        }

        private static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>(StringComparer.OrdinalIgnoreCase)
        {
            { ".png", Kind.Raster }, { ".jpg", Kind.Raster }, { ".jpeg", Kind.Raster },
            { ".tif", Kind.Raster }, { ".tiff", Kind.Raster }, { ".bmp", Kind.Raster },
            { ".webp", Kind.Convert }, { ".heic", Kind.Convert }, { ".heif", Kind.Convert },
            { ".emf", Kind.Convert }, { ".wmf", Kind.Convert },
            { ".pdf", Kind.Pdf }, { ".dwf", Kind.Dwf }, { ".dwfx", Kind.Dwf },
            { ".dgn", Kind.Dgn }, { ".dwg", Kind.Dwg }, { ".svg", Kind.Svg },
        };

        public static Kind KindOf(string path)
        {
            Kind k;
            return Kinds.TryGetValue(Path.GetExtension(path ?? "") ?? "", out k) ? k : Kind.Unsupported;
        }

        // The kinds that come in as vectors rather than as a picture.
        public static bool Snaps(Kind k)
        {
            return k == Kind.Pdf || k == Kind.Dwf || k == Kind.Dgn || k == Kind.Dwg || k == Kind.Svg;
        }

        public static bool IsRaster(Kind k)
        {
            return k == Kind.Raster || k == Kind.Convert;
        }

        // The message for a file that cannot go in, or null when it can.
        public static string Refusal(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return "הקובץ לא נמצא.";
            }
            return KindOf(path) != Kind.Unsupported
                ? null
                : "סוג הקובץ הזה לא נתמך (" + Path.GetExtension(path) + ").";
        }

        // The layer: the file's own name, or the pictures layer when the name is empty.
        public static string Layer(string path)
        {
            string n = (Path.GetFileNameWithoutExtension(path ?? "") ?? "").Trim();
            return n.Length == 0 ? AcadNames.LayerName("תמונות") : AcadNames.Cut255(AcadNames.LayerName(n));
        }

        public const string Filter = "כל הקבצים הנתמכים|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.webp;*.heic;*.heif;*.emf;*.wmf;*.pdf;*.dwf;*.dwfx;*.dgn;*.dwg;*.svg"
            + "|תמונות|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.webp;*.heic;*.heif;*.emf;*.wmf"
            + "|PDF|*.pdf"
            + "|DWF / DWFx|*.dwf;*.dwfx"
            + "|DGN|*.dgn"
            + "|DWG (XREF)|*.dwg"
            + "|SVG (קווים)|*.svg";

        // The block name: the layer name without its prefix.
        public static string SymbolName(string path)
        {
            return Layer(path).Substring("ELVABEX-".Length);
        }
    }
}
