using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elvabex.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Elvabex.Plugin;

// Block and sheet libraries. A block file is a drawing whose parts live in its block table, or a
// drawing that is itself one part. A sheet file is a template with one paper layout per entry.
// Files are read without opening them in the editor. Blocks and layouts are brought into the open
// drawing from here, and blocks and layouts of the open drawing are saved out as library files.
internal static class LibraryDb
{
    static readonly Dictionary<string, (DateTime when, List<LibBlock> list)> blockCache = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, (DateTime when, List<LibLayout> list)> layoutCache = new(StringComparer.OrdinalIgnoreCase);

    // The folder the plugin was loaded from.
    static string DllDir => Path.GetDirectoryName(typeof(LibraryDb).Assembly.Location)!;

    // The library folder for a kind. When the user has chosen a folder this is that folder, used as
    // it is. Otherwise this version's installed folder, then the per-user folder: the first one in
    // which the sample files can be made when they are needed. If neither works, the installed one.
    public static string Folder(string kind, out bool installed)
    {
        var chosen = Library.Chosen(kind);
        installed = chosen == null;
        if (!installed) return chosen!;
        var installedDir = Library.Installed(kind, DllDir);
        var userDir = Path.Combine(Folders.Data, "library", kind);
        foreach (var dir in new[] { installedDir, userDir })
        {
            try
            {
                var files = kind == "blocks" ? Library.BlockFiles : Library.SheetFiles;
                if (Library.NeedsSamples(dir, files))
                {
                    Directory.CreateDirectory(dir);
                    if (kind == "blocks") SampleBlocks(dir); else SampleSheet(dir);
                    File.WriteAllText(Path.Combine(dir, ".elvabex-samples"), "ELVABEX made the sample files here once; delete this file to make them again.");
                }
                return dir;
            }
            catch (Exception ex) { Log.Write($"library: samples in {dir} {ex.Message}"); }
        }
        return installedDir;   // so an empty library says so on the page
    }

    static Database Read(string path)
    {
        var db = new Database(false, true);                        // an empty database, not tied to a document
        try { db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, ""); db.CloseInput(true); return db; }
        catch { db.Dispose(); throw; }
    }

    // The blocks in one library file: the file itself as a single block if its model space has
    // anything in it, otherwise the named blocks of its block table. Read once per file and cached
    // against its last write time.
    public static List<LibBlock> Blocks(LibFile f)
    {
        var when = File.GetLastWriteTimeUtc(f.Path);
        if (!blockCache.TryGetValue(f.Path, out var hit) || hit.when != when) blockCache[f.Path] = (when, ReadBlocks(f));
        return blockCache[f.Path].list;
    }

    static List<LibBlock> ReadBlocks(LibFile f)
    {
        var list = new List<LibBlock>();
        using var db = Read(f.Path);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        if (space.Cast<ObjectId>().Any())
        {
            var whole = new LibBlock { File = f.Path, Name = f.Name, Category = f.Category, Thumb = Wpf(() => db.ThumbnailBitmap) };
            Outline(tr, space, Matrix3d.Identity, 0, whole.Lines);
            list.Add(whole);
        }
        else
        {
            foreach (var id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                var br = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (br.IsLayout || br.IsAnonymous || br.IsFromExternalReference || br.IsDependent || br.Name.StartsWith("*")) continue;
                var lb = new LibBlock { File = f.Path, Name = br.Name, Block = br.Name, Category = f.Category.Length == 0 ? f.Name : f.Category + " / " + f.Name, Thumb = Wpf(() => br.PreviewIcon) };
                Outline(tr, br, Matrix3d.Identity, 0, lb.Lines);
                list.Add(lb);
            }
        }
        return list.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // A block's geometry as runs of points: its curves sampled (a line by its ends, a polyline four
    // points per segment, other curves at 32 steps), and what is nested in it mapped through the
    // references it is in, down to three levels. Tables, construction lines and rays are left out,
    // and so is anything past 5000 points.
    static void Outline(Transaction tr, BlockTableRecord b, Matrix3d m, int depth, List<List<Point2d>> o)
    {
        foreach (var id in b)
        {
            if (o.Sum(r => r.Count) > 5000) return;
            try
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent is BlockReference br && ent is not Table)
                {
                    if (depth < 3) Outline(tr, (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead), m * br.BlockTransform, depth + 1, o);
                    continue;
                }
                if (ent is not Curve c || ent is Xline or Ray) continue;
                double t0 = c.StartParam, t1 = c.EndParam;
                var steps = c is Line ? 1 : c is Polyline ? Math.Max(1, (int)Math.Ceiling(t1 - t0)) * 4 : 32;
                var run = new List<Point2d>();
                for (int k = 0; k <= steps; k++)
                {
                    var p = c.GetPointAtParameter(t0 + (t1 - t0) * k / steps).TransformBy(m);
                    run.Add(new Point2d(p.X, p.Y));
                }
                o.Add(run);
            }
            catch { }
        }
    }

    static System.Windows.Media.Imaging.BitmapSource? Wpf(Func<System.Drawing.Bitmap?> get)
    {
        try
        {
            using var bmp = get();
            if (bmp == null) return null;
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit(); img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; img.StreamSource = ms; img.EndInit(); img.Freeze();
            return img;
        }
        catch { return null; }
    }

    // The block of a library file brought into the open drawing under its library name. A block
    // already in the drawing is left as it is. Returns the block's id there.
    public static ObjectId Define(Database db, LibBlock t)
    {
        var name = t.Block ?? Library.BlockName(t.Name);
        using (var look = db.TransactionManager.StartOpenCloseTransaction())
        {
            var table = (BlockTable)look.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (table.Has(name)) return table[name];
        }
        using var file = Read(t.File);
        if (t.Block == null) return db.Insert(name, file, true);   // the whole drawing as one block
        ObjectId id;
        using (var tr = file.TransactionManager.StartOpenCloseTransaction()) id = ((BlockTable)tr.GetObject(file.BlockTableId, OpenMode.ForRead))[t.Block];
        var ids = new ObjectIdCollection { id };                   // brings across what the block draws with
        var map = new IdMapping();
        file.WblockCloneObjects(ids, db.BlockTableId, map, DuplicateRecordCloning.Ignore, false);
        return map[id].Value;
    }

    // A block's attributes as the form asks for them: tag, prompt (the tag when there is none), and
    // the definition's own text as the default. Constant attributes are left out.
    public static List<(string tag, string prompt, string value)> Attributes(Database db, ObjectId def)
    {
        var list = new List<(string, string, string)>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (var id in (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition a || a.Constant) continue;
            list.Add((a.Tag, string.IsNullOrWhiteSpace(a.Prompt) ? a.Tag : a.Prompt, a.TextString));
        }
        return list;
    }

    // A block at a point of the open drawing with attributes filled in where asked.
    public static ObjectId Place(Database db, ObjectId def, Point3d at, double scale, double rotation, IDictionary<string, string> values)
        => ElementsDb.InDb(db, tr => ElementsDb.PlaceDef(tr, db, (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite), def, new[] { at.X, at.Y }, scale, rotation, values, ObjectId.Null));

    // One file's paper layouts, each with its name and a picture -- read once per file and cached
    // against its last write time.
    public static List<LibLayout> Layouts(LibFile f)
    {
        var when = File.GetLastWriteTimeUtc(f.Path);
        if (!layoutCache.TryGetValue(f.Path, out var hit) || hit.when != when) layoutCache[f.Path] = (when, ReadLayouts(f));
        return layoutCache[f.Path].list;
    }

    static List<LibLayout> ReadLayouts(LibFile f)
    {
        var found = new List<(int order, LibLayout lay)>();
        using (var db = Read(f.Path))
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
            {
                var lo = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
                if (lo.ModelType) continue;
                found.Add((lo.TabOrder, new LibLayout
                {
                    File = f.Path, FileName = Path.GetFileName(f.Path), Category = f.Category, Layout = lo.LayoutName,
                    Thumb = Wpf(() => lo.Thumbnail)
                }));
            }
        }
        return found.OrderBy(x => x.order).Select(x => x.lay).ToList();
    }

    static IEnumerable<DBDictionaryEntry> Entries(DBDictionary d) { foreach (DBDictionaryEntry e in d) yield return e; }

    // The names of all layouts of a drawing, Model included, in the layout dictionary's order.
    public static List<string> LayoutNames(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        return Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)).Select(e => e.Key).ToList();
    }

    // A layout of a library file brought into the open drawing under the given name, which is
    // returned. If the copy fails the new layout is removed again.
    public static string Import(Database db, LibLayout src, string name)
    {
        using var file = Read(src.File);
        var lm = LayoutManager.Current;
        var id = lm.CreateLayout(name);
        try { CopyInto(db, file, src.Layout, lm, id, name); }
        catch { try { lm.DeleteLayout(name); } catch { } throw; }
        return name;
    }

    // Copies a layout of another drawing into an existing layout: its plot settings, then its
    // viewport (first) and everything else on its paper space. The target layout is renamed to the
    // given name if its name differs.
    static void CopyInto(Database db, Database sdb, string layout, LayoutManager lm, ObjectId lid, string name)
    {
        var src = new ObjectIdCollection();
        ObjectId id;
        using (var tr = db.TransactionManager.StartTransaction())
        using (var look = sdb.TransactionManager.StartOpenCloseTransaction())
        {
            var dict = (DBDictionary)look.GetObject(sdb.LayoutDictionaryId, OpenMode.ForRead);
            var src_ = (Layout)look.GetObject(dict.GetAt(layout), OpenMode.ForRead);
            var dst = (Layout)tr.GetObject(lid, OpenMode.ForWrite);
            dst.CopyFrom(src_);                 // the layout's own settings; its contents are cloned below
            id = dst.BlockTableRecordId;
            var vps = src_.GetViewports();
            var vp = vps != null && vps.Count > 0 ? vps[0] : ObjectId.Null;
            if (!vp.IsNull) src.Add(vp);
            foreach (var e in (BlockTableRecord)look.GetObject(src_.BlockTableRecordId, OpenMode.ForRead)) if (e != vp) src.Add(e);
            tr.Commit();
        }
        if (src.Count > 0) sdb.WblockCloneObjects(src, id, new IdMapping(), DuplicateRecordCloning.Ignore, false);
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var nm = ((Layout)tr.GetObject(lid, OpenMode.ForRead)).LayoutName;
            if (nm != name) lm.RenameLayout(nm, name);
        }
    }

    // The paper layouts of the open drawing, in tab order (Model left out).
    public static List<string> PaperLayouts(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        return Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)).Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead))
            .Where(l => !l.ModelType).OrderBy(l => l.TabOrder).Select(l => l.LayoutName).ToList();
    }

    // One layout of a drawing saved out as its own template, which the page then shows as a file
    // with its layout. The new drawing is built apart from the open one, keeps only the copied
    // layout, and gives it the layout's name. Returns the path the file was saved under.
    public static string SaveLayout(Database db, string layout, string path)
    {
        using var sdb = new Database(true, true);
        var prev = HostApplicationServices.WorkingDatabase;
        HostApplicationServices.WorkingDatabase = sdb;         // LayoutManager works on the working database
        try
        {
            NoAutoViewport(() =>
            {
                var lm = LayoutManager.Current;
                var existing = LayoutNames(sdb).Where(n => !n.Equals("Model", StringComparison.OrdinalIgnoreCase)).ToList();
                var give = Library.LayoutName(layout, layout, existing);
                var nid = lm.CreateLayout(give);
                CopyInto(sdb, db, layout, lm, nid, give);
                foreach (var n in existing) { try { lm.DeleteLayout(n); } catch (Exception ex) { Log.Write("library: save delete " + n + " " + ex.Message); } }
                if (give != layout) { try { lm.RenameLayout(give, layout); } catch (Exception ex) { Log.Write("library: save rename " + ex.Message); } }   // a file's own layout keeps its name in the file
            });
        }
        finally { HostApplicationServices.WorkingDatabase = prev; }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return SaveTemplate(sdb, path);
    }

    // The block names of the open drawing (no layouts, no xrefs, no anonymous ones), in name order.
    public static List<string> BlockNames(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        return ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead))
            .Where(b => !b.IsLayout && !b.IsAnonymous && !b.IsFromExternalReference && !b.IsDependent && !b.Name.StartsWith("*"))
            .Select(b => b.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // The name of the block a placed block reference shows (a dynamic block's own name).
    public static string? BlockOf(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) return null;
        var def = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
        return ((BlockTableRecord)tr.GetObject(def, OpenMode.ForRead)).Name;
    }

    // A drawing block saved out as its own .dwg, with the block's origin as the file's base point.
    public static void SaveBlock(Database db, string block, string path)
    {
        ObjectId def;
        Point3d origin;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            def = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[block];
            origin = ((BlockTableRecord)tr.GetObject(def, OpenMode.ForRead)).Origin;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var sdb = db.Wblock(def);                        // just this block, at its origin
        sdb.Insbase = origin;
        sdb.SaveAs(path, DwgVersion.Newest);
    }

    // Saves a template under the given path; if that fails, the drawing is saved as a .dwg beside
    // it instead. Returns the path that was written.
    static string SaveTemplate(Database db, string path)
    {
        try { db.SaveAs(path, DwgVersion.Newest); return path; }
        catch (Exception ex) { Log.Write("library: .dwt " + ex.Message); var dwg = Path.ChangeExtension(path, ".dwg"); db.SaveAs(dwg, DwgVersion.Newest); return dwg; }
    }

    // With LAYOUTCREATEVIEWPORT off while the work goes on, so a layout added through LayoutManager
    // does not come with a default viewport of its own. The variable is put back afterwards.
    public static void NoAutoViewport(Action act)
    {
        object? prev = null;
        try { prev = AcApp.GetSystemVariable("LAYOUTCREATEVIEWPORT"); AcApp.SetSystemVariable("LAYOUTCREATEVIEWPORT", (short)0); }
        catch (Exception ex) { Log.Write("library: LAYOUTCREATEVIEWPORT " + ex.Message); }
        try { act(); }
        finally { if (prev != null) try { AcApp.SetSystemVariable("LAYOUTCREATEVIEWPORT", prev); } catch { } }
    }

    // Four of the program's own elements, each drawn into its own file in the library folder.
    static void SampleBlocks(string dir)
    {
        foreach (var name in new[] { "north", "level", "plot-tag", "stamp" })
        {
            var e = Elements.Find(name);
            using var db = new Database(true, true);
            ElementsDb.InDb(db, tr =>
            {
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ElementsDb.Draw(tr, db, space, e, ElementsDb.HebStyle(tr, db));
                return 0;
            });
            db.SaveAs(Path.Combine(dir, Library.Clean(e.Name) + ".dwg"), DwgVersion.Newest);
        }
    }

    // One A3-landscape title sheet of the kind the page draws, with the layout's name kept as "A3 לרוחב".
    static void SampleSheet(string dir)
    {
        using var db = new Database(true, true);
        var sheet = SheetDb.Make(db, new SheetRequest { Title = "", Paper = "A3", Landscape = true, Scale = 500, Centre = new double[2], Template = true });
        var prev = HostApplicationServices.WorkingDatabase;
        HostApplicationServices.WorkingDatabase = db;
        try
        {
            var lm = LayoutManager.Current;
            foreach (var n in LayoutNames(db).Where(n => n != "Model" && n != sheet.Layout)) { try { lm.DeleteLayout(n); } catch (Exception ex) { Log.Write("library: sample delete " + n + " " + ex.Message); } }
            lm.RenameLayout(sheet.Layout, "A3 לרוחב");
        }
        finally { HostApplicationServices.WorkingDatabase = prev; }
        SaveTemplate(db, Path.Combine(dir, "A3 לרוחב.dwt"));
    }
}
