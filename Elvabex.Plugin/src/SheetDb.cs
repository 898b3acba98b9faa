using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;

namespace Elvabex.Plugin;

///<summary><para>A page that looks like the map it prints, because the layout's viewport is what the plot draws and a
///viewport shows the ordinary model-space entities inside it.</para>
///<para>That means the frame, stamp, north, bar and legend are laid in the layout's <i>paperspace</i>, always, and the
///viewport is in model units.</para>
///<para>Writes the database, so it must run on the drawing's document thread - and inside one
///Transaction, so a page is either complete or absent. The page setup is only *named* here.</para></summary>
internal static class SheetDb
{
	///<summary>DWG To PDF.pc3: AutoCAD's own PDF plotter, present in every install, so the page needs nothing
	///bundled.</summary>
	public const string Device = "DWG To PDF.pc3";

	public static SheetResult Make(Database db, SheetRequest q)
	{
		SheetPlan p = Sheet.Plan(q.Paper, q.Landscape, q.Scale);
		SheetResult res = new() { Plan = p };

		double[] box = { q.Centre[0] - p.ModelW / 2, q.Centre[1] - p.ModelH / 2, q.Centre[0] + p.ModelW / 2, q.Centre[1] + p.ModelH / 2 };
		Dictionary<string, Seen> visible = Visible(db, box);

		// CreateLayout(name) builds the layout on WorkingDatabase, so the drawing is made the working one for the while.
		Database working = HostApplicationServices.WorkingDatabase;
		if (!ReferenceEquals(working, db)) HostApplicationServices.WorkingDatabase = db;
		object create = null;
		try
		{
			create = Application.GetSystemVariable("LAYOUTCREATEVIEWPORT");
			Application.SetSystemVariable("LAYOUTCREATEVIEWPORT", checked((short)0));
		}
		catch (Exception e) { Log.Write("sheet: LAYOUTCREATEVIEWPORT " + e.Message); }
		try
		{
			LayoutManager mgr = LayoutManager.Current;
			string name = Sheet.LayoutName(q.Title);
			int n = 2;
			// A taken name gets a number, so two sheets never share a layout.
			while (mgr.LayoutExists(name)) name = Sheet.LayoutName(q.Title) + " " + n++;
			res.Layout = name;
			ObjectId id = mgr.CreateLayout(name);
			try
			{
			using Transaction tr = db.TransactionManager.StartTransaction();
			Layout lo = (Layout)tr.GetObject(id, OpenMode.ForWrite);
			PageSetup(lo, q, res);

			try { lo.Initialize(); }
			catch (Exception e) { res.Notes.Add("Initialize: " + e.Message); }
			BlockTableRecord space = (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForWrite);
			ObjectIdCollection views = lo.GetViewports();
			for (int i = 1; views != null && i < views.Count; i++) tr.GetObject(views[i], OpenMode.ForWrite).Erase();
			if (views == null || views.Count == 0) // Initialize() normally supplies it; noting the gap beats printing blank paper
			{
				Viewport fill = new() { CenterPoint = new Point3d(p.W / 2, p.H / 2, 0), Width = p.W, Height = p.H };
				space.AppendEntity(fill);
				tr.AddNewlyCreatedDBObject(fill, true);
				res.Notes.Add("paper viewport added by ELVABEX");
			}

			Viewport vp = new();
			vp.SetDatabaseDefaults(db);
			double[] v = p.Viewport;
			vp.CenterPoint = new Point3d((v[0] + v[2]) / 2, (v[1] + v[3]) / 2, 0);
			vp.Width = v[2] - v[0];
			vp.Height = v[3] - v[1];
			space.AppendEntity(vp);
			tr.AddNewlyCreatedDBObject(vp, true);
			vp.ViewDirection = Vector3d.ZAxis;
			vp.ViewTarget = Point3d.Origin;
			vp.ViewCenter = new Point2d(q.Centre[0], q.Centre[1]);
			vp.CustomScale = 1000.0 / q.Scale; // paper millimetres per model metre
			vp.Locked = true;
			try { vp.On = true; } // a viewport is born off; off it does not plot
			catch (Exception e) { res.Notes.Add("viewport on: " + e.Message); }
			res.Viewport = vp.ObjectId;

			Furnish(tr, db, space, p, q, visible, res);
			tr.Commit();
			}
			catch
			{
				try { mgr.DeleteLayout(name); }
				catch (Exception e) { Log.Write("sheet: delete layout " + e.Message); }
				throw;
			}
		}
		finally
		{
			if (create != null)
			{
				try { Application.SetSystemVariable("LAYOUTCREATEVIEWPORT", create); }
				catch { }
			}
			if (!ReferenceEquals(working, db)) HostApplicationServices.WorkingDatabase = working;
		}
		foreach (string n in res.Notes) Log.Write("sheet: " + n);
		return res;
	}

	///<summary>The layout's printer, named not created: "DWG To PDF.pc3", the paper's media name, millimetres, the
	///orientation (landscape unrotated, portrait turned 90deg) and the layout plotted at 1:1.</summary>
	private static void PageSetup(Layout lo, SheetRequest q, SheetResult res)
	{
		try
		{
			PlotSettingsValidator v = PlotSettingsValidator.Current;
			v.SetPlotConfigurationName(lo, Device, Sheet.MediaName(q.Paper));
			v.SetPlotPaperUnits(lo, PlotPaperUnit.Millimeters);
			v.SetPlotRotation(lo, q.Landscape ? PlotRotation.Degrees000 : PlotRotation.Degrees090);
			v.SetPlotType(lo, Autodesk.AutoCAD.DatabaseServices.PlotType.Layout);
			// Scale 1:1: the viewport's metre is the paper's metre.
			v.SetUseStandardScale(lo, true);
			v.SetStdScaleType(lo, StdScaleType.StdScale1To1);
		}
		catch (Exception e)
		{
			res.Notes.Add("page setup (" + Device + ", " + Sheet.MediaName(q.Paper) + "): " + e.Message);
		}
	}

	/// <summary>The model-space layers with something on them - on, thawed, plottable and drawn inside the window - and
	/// whether the something is a hatch or anything else. "Inside" is the drawn extent overlapping the window.</summary>
	private sealed class Seen { public bool Hatch, Other; }

	private static Dictionary<string, Seen> Visible(Database db, double[] box)
	{
		Dictionary<string, Seen> got = new(StringComparer.Ordinal);
		using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
		HashSet<string> off = new(StringComparer.Ordinal);
		foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
		{
			LayerTableRecord l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
			if (l.IsOff || l.IsFrozen || !l.IsPlottable) off.Add(l.Name);
		}
		foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
		{
			Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
			if (e == null || !e.Visible || off.Contains(e.Layer)) continue;
			Extents3d ex;
			try { ex = e.GeometricExtents; }
			catch { continue; } // a degenerate entity has no extents to measure the layer by
			if (ex.MaxPoint.X < box[0] || ex.MinPoint.X > box[2] || ex.MaxPoint.Y < box[1] || ex.MinPoint.Y > box[3]) continue;
			if (!got.TryGetValue(e.Layer, out Seen s)) got[e.Layer] = s = new Seen();
			if (e is Hatch) s.Hatch = true; else s.Other = true;
		}
		return got;
	}

	private static void Furnish(Transaction tr, Database db, BlockTableRecord ps, SheetPlan p, SheetRequest q,
		Dictionary<string, Seen> visible, SheetResult res)
	{
		ObjectId sheet = ElementsDb.Layer(tr, db, Sheet.SheetLayer, null);
		ObjectId style = ElementsDb.HebStyle(tr, db);

		Rect(tr, db, ps, p.Frame, sheet);
		Poly(tr, db, ps, sheet, false, new[] { new[] { p.Band[0], p.Band[3] }, new[] { p.Band[2], p.Band[3] } });

		ElementsDb.Place(tr, db, ps, Elements.Find("stamp"), p.StampAt, 1, 0,
			new Dictionary<string, string>
			{
				["PROJECT"] = q.Project ?? "", ["SHEET"] = (q.Title ?? "").Trim(),
				["SCALE"] = "1:" + q.Scale, ["DATE"] = q.Template ? "" : DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
			}, sheet);
		ElementsDb.Place(tr, db, ps, Elements.Find("north"), p.NorthAt, 1, 0, null, sheet);
		var (mid, end) = Elements.ScaleBarLabels(p.BarMetres);
		ElementsDb.Place(tr, db, ps, Elements.Find("scale-bar"), p.BarAt, p.BarMm, 0,
			new Dictionary<string, string> { ["MID"] = mid, ["END"] = end }, sheet);

		if (q.Template) return; // the previewed chrome, no content promised

		const double swatch = 6, col = 1, pitch = 3.5;
		// ELVABEX's own layers lead the list, the rest follow by name.
		var keys = Sheet.LegendRows(visible.Keys.OrderBy(k => !k.StartsWith("ELVABEX-", StringComparison.Ordinal)).ThenBy(k => k, StringComparer.Ordinal));
		double[] head = { p.Legend[2], p.Legend[3] - 2 };
		Text(tr, db, ps, sheet, style, "מקרא", head, 3.0);
		if (keys.Count == 0)
		{
			Text(tr, db, ps, sheet, style, "אין שכבות בחלון", LegendAt(p, 0), 2.2);
			return;
		}
		int cap = p.Capacity; // a "more" line takes the last
		var rows = keys.Count <= cap ? keys : keys.Take(Math.Max(0, cap - 1)).ToList();
		res.LegendCut = keys.Count - rows.Count;

		LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
		for (int i = 0; i < rows.Count; i++)
		{
			string key = rows[i].Value;
			double[] s = LegendAt(p, i);
			// The swatch sits just left of the slot's edge, the word right-aligned left of the swatch.
			double[] sw = { s[0] - col - swatch, s[1] - pitch / 2, s[0] - col, s[1] + pitch / 2 };
			string hatchName = key + " - מילוי"; // buildings_transform's fill layer, when it built that pair
			ObjectId fill = visible.ContainsKey(hatchName) && layers.Has(hatchName) ? layers[hatchName]
				: visible[key].Hatch ? layers[key] : ObjectId.Null; // a -HATCH built in place fills its outline layer
			LayerTableRecord look = (LayerTableRecord)tr.GetObject(layers[key], OpenMode.ForRead);
			if (!fill.IsNull)
			{
				SolidSwatch(tr, db, ps, sw, sheet, (LayerTableRecord)tr.GetObject(fill, OpenMode.ForRead));
				Dress(Rect(tr, db, ps, sw, sheet), look);
			}
			else
			{
				// An outline - a dash in the layer's own colour and line weight.
				Dress(Poly(tr, db, ps, sheet, false,
						new[] { new[] { sw[0], s[1] }, new[] { sw[2], s[1] } }), look);
			}
			Text(tr, db, ps, sheet, style, rows[i].Key, new[] { s[0] - col - swatch - 2, s[1] }, 2.2);
			res.Legend.Add(key);
		}
		if (res.LegendCut > 0) Text(tr, db, ps, sheet, style, "ועוד " + res.LegendCut + " שכבות", LegendAt(p, rows.Count), 2.2);
	}

	private static double[] LegendAt(SheetPlan p, int i) { double[] s = p.Slot(i); return new[] { s[0], s[1] - 2.75 }; }

	///<summary>The legend marks take the source layer's own colour and line weight.</summary>
	private static void Dress(Entity e, LayerTableRecord look) { e.Color = look.Color; e.LineWeight = look.LineWeight; }

	private static Polyline Rect(Transaction tr, Database db, BlockTableRecord ps, double[] r, ObjectId layer)
		=> Poly(tr, db, ps, layer, true, new[] { new[] { r[0], r[1] }, new[] { r[2], r[1] }, new[] { r[2], r[3] }, new[] { r[0], r[3] } });

	private static Polyline Poly(Transaction tr, Database db, BlockTableRecord ps, ObjectId layer, bool closed, params double[][] pts)
	{
		Polyline pl = new();
		for (int i = 0; i < pts.Length; i++) pl.AddVertexAt(i, new Point2d(pts[i][0], pts[i][1]), 0, 0, 0);
		pl.Closed = closed;
		Append(tr, db, ps, pl, layer);
		return pl;
	}

	///<summary>A solid hatch in the source layer's colour and transparency, on the sheet layer.</summary>
	private static void SolidSwatch(Transaction tr, Database db, BlockTableRecord ps, double[] r, ObjectId layer, LayerTableRecord look)
	{
		Hatch h = new();
		Append(tr, db, ps, h, layer);
		// the source layer's look, since the swatch sits on the sheet layer
		h.Color = look.Color;
		h.Transparency = look.Transparency;
		// A swatch that will not evaluate is no swatch at all.
		try
		{
			h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
			h.Associative = false;
			Point2dCollection loop = new(new[] { new Point2d(r[0], r[1]), new Point2d(r[2], r[1]), new Point2d(r[2], r[3]), new Point2d(r[0], r[3]), new Point2d(r[0], r[1]) });
			h.AppendLoop(HatchLoopTypes.External | HatchLoopTypes.Polyline, loop, new DoubleCollection(new double[5]));
			h.EvaluateHatch(true);
		}
		catch (Exception e) { Log.Write("sheet: swatch " + e.Message); h.Erase(); }
	}

	private static void Text(Transaction tr, Database db, BlockTableRecord ps, ObjectId layer, ObjectId style, string text, double[] at, double h)
		=> Append(tr, db, ps, new MText { Contents = AcadNames.MTextEscape(text), Location = new Point3d(at[0], at[1], 0), TextHeight = h, TextStyleId = style, Attachment = AttachmentPoint.MiddleRight, Width = 0 }, layer);

	private static void Append(Transaction tr, Database db, BlockTableRecord ps, Entity e, ObjectId layer)
	{
		if (e is not MText) e.SetDatabaseDefaults(db);
		e.LayerId = layer;
		ps.AppendEntity(e);
		tr.AddNewlyCreatedDBObject(e, true);
	}
}
