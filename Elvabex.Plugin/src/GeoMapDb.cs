using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Elvabex.Plugin;

/// <summary>
/// Geo-Map, drawn straight in .NET.
///
/// The drawing's geo-location is a GeoLocationData object, and all of it is API:
///
///     DESIGN POINT      the point on the drawing's xy that is the fixed reference;
///     REFERENCE POINT   the point it corresponds to in the coordinate system;
///     COORDINATE SYSTEM a coordinate-system NAME;
///     HORIZONTAL/VERTICAL UNITS the system's units, so offsets and bearings read right.
///
/// The coordinate system used here is 'Israel.IsraeliGrid' (EPSG:2039).
/// </summary>
internal static class GeoMapDb
{
    /// <summary>The Israeli grid (EPSG:2039)</summary>
    public const string ItmCode = "Israel.IsraeliGrid";
    public const int ItmEpsg = 2039;

    /// <summary>The drawing's Geo-Map location, or Null if it has none.</summary>
    public static ObjectId Find(Database db)
    {
        try { return db.GeoDataObject; } catch { return ObjectId.Null; }
    }

    /// <summary>The coordinate-system name a drawing's Geo-Map points at.</summary>
    public static string? Current(Database db)
    {
        ObjectId id = Find(db);
        if (id.IsNull) return null;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        return ((GeoLocationData)tr.GetObject(id, OpenMode.ForRead)).CoordinateSystem;
    }

    /// <summary>The ID of the Israeli grid coordinate system: looked up by name first, then by
    /// EPSG code among the projected systems.  Null when neither is found.</summary>
    public static string? ItmCs()
    {
        try { if (GeoCoordinateSystem.Create(ItmCode) != null) return ItmCode; }
        catch { /* fall through and search the catalogue */ }
        try
        {
            // match by EPSG code as well
            foreach (GeoCoordinateSystem cs in GeoCoordinateSystem.CreateAll())
                if (cs.EPSGcode == ItmEpsg && cs.Type == GeoCSType.Projected)
                    return cs.ID;
        }
        catch { /* the catalogue walk must never kill the file-loading path */ }
        return null;
    }

    /// <summary>Write the drawing's Geo-Map: design point at (design), reference point offset
    /// from it, on the Israeli grid.  Returns null on success or a Hebrew reason when the
    /// coordinate system is missing.  North is +Y and no skew is applied.</summary>
    /// <param name="design">the design point in drawing coordinates</param>
    /// <param name="offset">the offset between the design point and the reference point, in the
    /// drawing's own axes — the reference point is design minus offset</param>
    public static string? Set(Database db, double[] design, double[] offset)
    {
        string? cs = ItmCs();
        if (cs == null)
            return "בספריית מערכות הקואורדינטות של אוטוקאד אין את רשת ישראל (EPSG:2039).";

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            ObjectId id = Find(db);
            GeoLocationData gl;
            if (!id.IsNull) gl = (GeoLocationData)tr.GetObject(id, OpenMode.ForWrite);
            else
            {
                gl = new GeoLocationData { BlockTableRecordId = SymbolUtilityServices.GetBlockModelSpaceId(db) };
                gl.PostToDb();
                tr.AddNewlyCreatedDBObject(gl, true);
            }

            gl.CoordinateSystem = cs;
            gl.TypeOfCoordinates = TypeOfCoordinates.CoordinateTypeGrid;
            gl.HorizontalUnits = UnitsValue.Meters;
            gl.VerticalUnits = UnitsValue.Meters;
            gl.DesignPoint = new Point3d(design[0], design[1], 0);
            gl.ReferencePoint = new Point3d(design[0] - offset[0], design[1] - offset[1], 0);
            // what north IS, in window coordinates — without it ScaleFactor is zero and
            // UpdateTransformationMatrix leaves the matrix identity
            gl.NorthDirectionVector = Vector2d.YAxis;
            gl.ScaleEstimationMethod = ScaleEstimationMethod.ScaleEstMethodUnity;
            gl.ScaleFactor = 1.0;
            gl.DoSeaLevelCorrection = false;
            gl.UpdateTransformationMatrix();
            tr.Commit();
        }
        return null;
    }

    /// <summary>A drawing point converted to lon/lat (degrees) through the drawing's
    /// Geo-Map, or null when the drawing has none.</summary>
    public static double[]? LonLat(Database db, double[] p)
    {
        ObjectId id = Find(db);
        if (id.IsNull) return null;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        Point3d w = ((GeoLocationData)tr.GetObject(id, OpenMode.ForRead))
            .TransformToLonLatAlt(new Point3d(p[0], p[1], 0));
        return new[] { w.X, w.Y };
    }
}
