// A plain stand-in of the CAD host's geographic location API for this project (not the real
// thing): a drawing's Geo-Map record holds what it is given, and the coordinate-system catalogue
// knows one system, the Israeli grid.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum TypeOfCoordinates { CoordinateTypeGrid = 2, CoordinateTypeGeographic = 3 }

public enum ScaleEstimationMethod { ScaleEstMethodUnity = 1 }

public enum GeoCSType { Projected = 3 }

public sealed class GeoCoordinateSystem
{
    private static readonly GeoCoordinateSystem[] All = { new("Israel.IsraeliGrid", 2039, GeoCSType.Projected) };

    public string ID { get; }
    public int EPSGcode { get; }
    public GeoCSType Type { get; }

    private GeoCoordinateSystem(string id, int epsg, GeoCSType type) { ID = id; EPSGcode = epsg; Type = type; }

    public static GeoCoordinateSystem Create(string coordSysIdOrFullXml) =>
        All.FirstOrDefault(c => c.ID == coordSysIdOrFullXml) ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, coordSysIdOrFullXml);

    public static GeoCoordinateSystem[] CreateAll() => All.ToArray();
}

/// <summary>The drawing's Geo-Map location; PostToDb makes it the database's.</summary>
public sealed class GeoLocationData : DBObject
{
    public ObjectId BlockTableRecordId { get; set; }
    public string CoordinateSystem { get; set; } = "";
    public TypeOfCoordinates TypeOfCoordinates { get; set; }
    public UnitsValue HorizontalUnits { get; set; }
    public UnitsValue VerticalUnits { get; set; }
    public Point3d DesignPoint { get; set; }
    public Point3d ReferencePoint { get; set; }
    public Vector2d NorthDirectionVector { get; set; }
    public ScaleEstimationMethod ScaleEstimationMethod { get; set; }
    public double ScaleFactor { get; set; }
    public bool DoSeaLevelCorrection { get; set; }

    public ObjectId PostToDb()
    {
        var db = BlockTableRecordId.Database ?? throw new Runtime.Exception(ErrorStatus.NoDatabase);
        return db.GeoDataObject = db.Add(this, BlockTableRecordId);
    }

    public void UpdateTransformationMatrix() { }

    /// <summary>No projection is computed here.</summary>
    public Point3d TransformToLonLatAlt(Point3d dwgPoint) => throw new Runtime.Exception(ErrorStatus.NotImplementedYet);

    internal override string DxfName => "GEODATA";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        BlockTableRecordId = c.Id(BlockTableRecordId);
    }
}
