/*
 * Attaches an image to model space inside one transaction. The given database becomes the working
 * database for the duration, and the previous one is restored afterwards, even on failure. The
 * extent overload turns a box into the frame that the main overload takes. The main overload
 * registers a uniquely named image definition, inserts the image on the layer, links it to its
 * definition, and can send it to the bottom of the draw order.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using static Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin;

/// <summary>
/// Attaches an image file to model space: a definition in the image dictionary names the
/// file, and the RasterImage entity refers to it by id.
/// </summary>
internal static class RasterDb
{
    /// <summary>An axis-aligned extent: min x, min y, max x, max y.</summary>
    public static ObjectId Attach(
        Database db, string path, double[] bbox, string layer, bool below)
    {
        // The box (10, 20, 110, 70) gives corner (10, 20), bottom edge (100, 0) and left edge (0,
        // 50), which is an unrotated image 100 wide and 50 high.
        return Attach(db, path,
            [[bbox[0], bbox[1]], [bbox[2] - bbox[0], 0], [0, bbox[3] - bbox[1]]],
            layer, below);
    }

    /// <summary>
    /// The frame is the image's lower-left corner, then its bottom and left edges as vectors,
    /// so a rotated image keeps its rotation.
    /// </summary>
    public static ObjectId Attach(
        Database db, string path, double[][] frame, string layer, bool below)
    {
        var previous = HostApplicationServices.WorkingDatabase;
        if (previous != db)
        {
            HostApplicationServices.WorkingDatabase = db;
        }
        try
        {
            using var tr = db.TransactionManager.StartTransaction();

            var dict = RasterImageDef.GetImageDictionary(db);
            if (dict.IsNull)
            {
                dict = RasterImageDef.CreateImageDictionary(db);
            }

            var mdict = (DBDictionary)tr.GetObject(dict, OpenMode.ForWrite);
            var name = Path.GetFileNameWithoutExtension(path);
            // A taken name gets a counter starting at 2, so repeated attaches of plan become plan,
            // plan-2 and plan-3.
            for (var n = 2; mdict.Contains(name); n++)
            {
                name = Path.GetFileNameWithoutExtension(path) + "-" + n;
            }

            var def = new RasterImageDef { SourceFileName = path };
            def.Load();
            var defId = mdict.SetAt(name, def);
            tr.AddNewlyCreatedDBObject(def, true);

            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var insert = new RasterImage
            {
                ImageDefId = defId,
                ShowImage = true,
                Orientation = new CoordinateSystem3d(
                    new Point3d(frame[0][0], frame[0][1], 0),
                    new Vector3d(frame[1][0], frame[1][1], 0),
                    new Vector3d(frame[2][0], frame[2][1], 0)),
                LayerId = ElementsDb.Layer(tr, db, Core.AcadNames.LayerName(layer)),
            };
            space.AppendEntity(insert);
            tr.AddNewlyCreatedDBObject(insert, true);

            RasterImage.EnableReactors(true);
            // Reactors are switched on before the entity is tied to its definition.
            insert.AssociateRasterDef(def);
            if (below)
            {
                // Moves the image to the bottom of model space's draw order so other entities draw
                // over it.
                var order = (DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);
                order.MoveToBottom(new ObjectIdCollection([insert.ObjectId]));
            }

            // Nothing is written unless this commit is reached; an exception disposes the
            // transaction uncommitted.
            tr.Commit();
            Core.Log.Write($"raster: {name} on {layer}");
            return insert.ObjectId;
        }
        finally
        {
            if (previous != db)
            {
                HostApplicationServices.WorkingDatabase = previous;
            }
        }
    }
}
