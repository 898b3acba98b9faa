using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>
/// The slides side of the deliverables: everything here is AutoCAD or the drawing.
/// No network, no worker — a presentation is made of what is on the screen already.
/// </summary>
static class PptxDb
{
    /// <summary>PowerPoint's widescreen is 13.33×7.5in; at plot width 4000 that is 300dpi.</summary>
    private const int MaxWidth = 4000;

    /// <summary>Layouts that are worth a slide of their own (ELVABEX-*, never Model).</summary>
    public static List<string> Layouts(Database db)
    {
        var found = new List<(int Tab, string Name)>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var lays = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in lays)
                if (entry.Key.StartsWith("ELVABEX-", System.StringComparison.Ordinal))
                    found.Add((((Layout)tr.GetObject(entry.Value, OpenMode.ForRead)).TabOrder, entry.Key));
        }
        return found.OrderBy(x => x.Tab).Select(x => x.Name).ToList();
    }

    /// <summary>The attribution text the drawing keeps — the footer's sources.</summary>
    public static List<string> Sources(Database db)
    {
        var text = new List<string>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
                if (tr.GetObject(id, OpenMode.ForRead) is MText m && m.Layer == AcadNames.AttributionLayer)
                    text.Add(m.Text);
        }
        return text;
    }

    /// <summary>Every picked sheet becomes a slide, in the order the picker wrote them.</summary>
    public static PptResult Export(Database db, IList<PptPick> picks, string project, string path)
    {
        var result = new PptResult();
        var media = PlotPng.Media(db, MaxWidth, out string why);
        if (media is null) { result.Errors.Add(why); return result; }

        string[] footer = Pptx.Footer(project, System.DateTime.Now, Sources(db));
        var slides = new List<PptSlide>();
        foreach (var pick in picks)
        {
            string png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elvabex-pptx-" + System.Guid.NewGuid().ToString("N") + ".png");
            try
            {
                string fail = pick.Layout != null
                    ? PlotPng.Layout(db, pick.Layout, media.Value.Item1, png)
                    : PlotPng.Window(db, pick.Window, media.Value.Item1, png);
                if (fail != null) { result.Errors.Add(pick.Title + ": " + fail); continue; }
                slides.Add(new PptSlide { Title = pick.Title, Png = File.ReadAllBytes(png), Footer = footer });
            }
            catch (System.Exception ex)
            { result.Errors.Add(pick.Title + ": " + ex.Message); Log.Write("pptx: " + pick.Title + " " + ex); }
            finally { try { File.Delete(png); } catch { } }
        }
        if (slides.Count == 0) return result;

        Pptx.Write(path, slides);
        result.Slides = slides.Count;
        Log.Write("pptx: " + slides.Count + " slides, " + result.Errors.Count + " failed, " + path);
        return result;
    }
}
