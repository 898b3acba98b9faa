// A plain stand-in of the CAD host's entities for this project (not the real thing): each keeps
// its own geometry, moves with TransformBy and measures its GeometricExtents from its points.
// Text extents are estimated from the character count (0.6 of the height a character).
using System.Collections;
using Autodesk.AutoCAD.Colors;
using System.IO;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum AttachmentPoint { TopLeft = 1, MiddleCenter = 5, MiddleRight = 6 }

public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextMid = 4 }

public enum TextVerticalMode { TextBase = 0, TextVerticalMid = 2, TextTop = 3 }

/// <summary>
/// The base class of AutoCAD lets a derived entity be transformed, so the base `TransformBy` throws
/// `NotApplicable` only here. In this stub, that also covers `Viewport`, `Xline` and `Ray`, which
/// don't override it.
/// </summary>
public abstract class Entity : DBObject
{
    private Database defaults;   // the database SetDatabaseDefaults named, for names before the entity is added

    public ObjectId LayerId { get; set; }
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    public string Linetype { get; set; } = "ByLayer";
    public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
    public Transparency Transparency { get; set; } = new(TransparencyMethod.ByLayer);
    /// <summary>
    /// `Visible` is read-only and always true in this stub. In AutoCAD, `Entity.Visible` can also
    /// be set to hide an entity.
    /// </summary>
    public bool Visible { get; } = true;

    public int ColorIndex
    {
        get => Color.ColorIndex;
        set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
    }

    /// <summary>The layer's name; set by name, the layer must exist.</summary>
    public string Layer
    {
        get => LayerId.IsNull ? "0" : ((LayerTableRecord)LayerId.Object).Name;
        set
        {
            var db = Database ?? defaults ?? HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(ErrorStatus.NoDatabase);
            LayerId = ((LayerTable)db.LayerTableId.Object)[value];
        }
    }

    public virtual void SetDatabaseDefaults(Database db)
    {
        defaults = db;
        LayerId = db.Clayer;
        Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        Linetype = "ByLayer";
        LineWeight = LineWeight.ByLayer;
    }

    public virtual Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.InvalidExtents);

    public virtual void TransformBy(Matrix3d transform) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

    /// <summary>
    /// This stub's body is empty and does nothing. In AutoCAD, the call marks the entity's graphics
    /// for regeneration.
    /// </summary>
    public void RecordGraphicsModified(bool setModified) { }

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        LayerId = c.Id(LayerId);
    }
}

// ---- curves -----------------------------------------------------------------------------------

public abstract class Curve : Entity
{
    public virtual double StartParam => 0;
    public virtual double EndParam => throw new Runtime.Exception(ErrorStatus.NotApplicable);
    public virtual Point3d GetPointAtParameter(double value) => throw new Runtime.Exception(ErrorStatus.NotApplicable);
}

public sealed class Line : Curve
{
    public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }

    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }
    public double Length => StartPoint.DistanceTo(EndPoint);

    public override double EndParam => Length;
    public override Point3d GetPointAtParameter(double value) =>
        Length == 0 ? StartPoint : StartPoint + (value / Length) * (EndPoint - StartPoint);
    public override Extents3d GeometricExtents => Extents3d.Of(new[] { StartPoint, EndPoint });
    public override void TransformBy(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
    internal override string DxfName => "LINE";
}

/// <summary>A lightweight polyline: vertices with bulges (tan of a quarter of the arc's angle) and widths.</summary>
public sealed class Polyline : Curve
{
    internal struct Vertex { public Point2d P; public double Bulge, StartWidth, EndWidth; }
    internal List<Vertex> vertices = new();

    public bool Closed { get; set; }
    public double Elevation { get; set; }
    public int NumberOfVertices => vertices.Count;

    public double ConstantWidth
    {
        get => vertices.Count == 0 ? 0 : vertices[0].StartWidth;
        set { for (int i = 0; i < vertices.Count; i++) vertices[i] = vertices[i] with { StartWidth = value, EndWidth = value }; }
    }

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
        vertices.Insert(index, new Vertex { P = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });

    public Point2d GetPoint2dAt(int index) => vertices[index].P;
    public Point3d GetPoint3dAt(int index) => new(vertices[index].P.X, vertices[index].P.Y, Elevation);
    public double GetBulgeAt(int index) => vertices[index].Bulge;

    private int Segments => vertices.Count < 2 ? 0 : Closed ? vertices.Count : vertices.Count - 1;

    // The arc of a bulged segment: its centre, radius, start angle and signed sweep.
    private (Point2d C, double R, double A0, double Sweep) ArcOf(int i)
    {
        Point2d p1 = vertices[i].P, p2 = vertices[(i + 1) % vertices.Count].P;
        var sweep = 4 * Math.Atan(vertices[i].Bulge);
        var chord = p1.DistanceTo(p2);
        var r = chord / (2 * Math.Sin(sweep / 2));
        var dir = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) + Math.PI / 2 - sweep / 2;
        var c = new Point2d(p1.X + r * Math.Cos(dir), p1.Y + r * Math.Sin(dir));
        return (c, Math.Abs(r), Math.Atan2(p1.Y - c.Y, p1.X - c.X), sweep);
    }

    private Point2d At(int i, double f)
    {
        Point2d p1 = vertices[i].P, p2 = vertices[(i + 1) % vertices.Count].P;
        if (vertices[i].Bulge == 0 || p1.DistanceTo(p2) == 0) return new(p1.X + f * (p2.X - p1.X), p1.Y + f * (p2.Y - p1.Y));
        var (c, r, a0, sweep) = ArcOf(i);
        return new(c.X + r * Math.Cos(a0 + f * sweep), c.Y + r * Math.Sin(a0 + f * sweep));
    }

    private double SegmentLength(int i)
    {
        Point2d p1 = vertices[i].P, p2 = vertices[(i + 1) % vertices.Count].P;
        if (vertices[i].Bulge == 0 || p1.DistanceTo(p2) == 0) return p1.DistanceTo(p2);
        var (_, r, _, sweep) = ArcOf(i);
        return r * Math.Abs(sweep);
    }

    public double Length => Enumerable.Range(0, Segments).Sum(SegmentLength);

    /// <summary>The enclosed area: the straight outline's plus or minus each arc's segment.</summary>
    public double Area
    {
        get
        {
            double a = 0;
            for (int i = 0; i < vertices.Count; i++)
            {
                Point2d p1 = vertices[i].P, p2 = vertices[(i + 1) % vertices.Count].P;
                a += (p1.X * p2.Y - p2.X * p1.Y) / 2;
                if (i < Segments && vertices[i].Bulge != 0 && p1.DistanceTo(p2) > 0)
                {
                    var (_, r, _, sweep) = ArcOf(i);
                    a += Math.Sign(sweep) * r * r / 2 * (Math.Abs(sweep) - Math.Sin(Math.Abs(sweep)));
                }
            }
            return Math.Abs(a);
        }
    }

    public override double EndParam => Segments;

    public override Point3d GetPointAtParameter(double value)
    {
        if (Segments == 0) return GetPoint3dAt(0);
        var i = Math.Min((int)Math.Floor(value), Segments - 1);
        var p = At(i, value - i);
        return new(p.X, p.Y, Elevation);
    }

    public override Extents3d GeometricExtents
    {
        get
        {
            var pts = vertices.Select(v => new Point3d(v.P.X, v.P.Y, Elevation)).ToList();
            for (int i = 0; i < Segments; i++)
                if (vertices[i].Bulge != 0)
                    for (int k = 1; k < 32; k++) { var p = At(i, k / 32.0); pts.Add(new(p.X, p.Y, Elevation)); }
            return Extents3d.Of(pts);
        }
    }

    public override void TransformBy(Matrix3d m)
    {
        for (int i = 0; i < vertices.Count; i++)
        {
            var p = new Point3d(vertices[i].P.X, vertices[i].P.Y, Elevation).TransformBy(m);
            vertices[i] = vertices[i] with { P = new Point2d(p.X, p.Y) };
        }
        Elevation = new Point3d(0, 0, Elevation).TransformBy(m).Z;
    }

    internal override string DxfName => "LWPOLYLINE";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        vertices = vertices.ToList();
    }
}

public sealed class Circle : Curve
{
    /// <summary>
    /// In this stub, the normal is stored but the point and extents code ignores it and works in
    /// the XY plane at `Center.Z`. AutoCAD places the circle in the plane of its normal.
    /// </summary>
    public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }

    public Point3d Center { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public double Radius { get; set; }

    public override double EndParam => 2 * Math.PI;
    public override Point3d GetPointAtParameter(double value) =>
        new(Center.X + Radius * Math.Cos(value), Center.Y + Radius * Math.Sin(value), Center.Z);
    public override Extents3d GeometricExtents => Extents3d.Of(new[]
        { new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z), new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z) });
    public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Radius *= m.ScaleXY; }
    internal override string DxfName => "CIRCLE";
}

public sealed class Arc : Curve
{
    public Arc(Point3d center, double radius, double startAngle, double endAngle)
    { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }

    public Point3d Center { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }

    // Counter-clockwise from the start angle to the end angle.
    private double Sweep { get { var s = (EndAngle - StartAngle) % (2 * Math.PI); return s <= 0 ? s + 2 * Math.PI : s; } }

    public override double StartParam => StartAngle;
    public override double EndParam => StartAngle + Sweep;
    public override Point3d GetPointAtParameter(double value) =>
        new(Center.X + Radius * Math.Cos(value), Center.Y + Radius * Math.Sin(value), Center.Z);

    // The ends and every quarter point the arc passes.
    public override Extents3d GeometricExtents
    {
        get
        {
            var pts = new List<Point3d> { GetPointAtParameter(StartParam), GetPointAtParameter(EndParam) };
            for (var q = Math.Ceiling(StartParam / (Math.PI / 2)) * Math.PI / 2; q < EndParam; q += Math.PI / 2)
                pts.Add(GetPointAtParameter(q));
            return Extents3d.Of(pts);
        }
    }

    public override void TransformBy(Matrix3d m)
    {
        Center = Center.TransformBy(m);
        Radius *= m.ScaleXY;
        StartAngle += m.AngleXY;
        EndAngle += m.AngleXY;
    }

    internal override string DxfName => "ARC";
}

/// <summary>
/// In this stub the class has no geometry, so its parameters, points, extents and transform fall
/// back to the throwing base members. In AutoCAD, `Xline` has a base point and a direction.
/// </summary>
public sealed class Xline : Curve
{
    internal override string DxfName => "XLINE";
}

/// <summary>
/// As with `Xline`, this stub gives a ray no base point or direction, so every geometric call
/// throws. AutoCAD's `Ray` carries both.
/// </summary>
public sealed class Ray : Curve
{
    internal override string DxfName => "RAY";
}

public sealed class DBPoint : Entity
{
    public DBPoint(Point3d position) { Position = position; }
    public Point3d Position { get; set; }
    public override Extents3d GeometricExtents => Extents3d.Of(new[] { Position });
    public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
    internal override string DxfName => "POINT";
}

// ---- texts ------------------------------------------------------------------------------------

internal static class TextBox
{
    // The corners of a w x h box whose anchor sits at (dx, dy) inside it, turned by rotation about the anchor.
    public static Extents3d Of(Point3d anchor, double w, double h, double fx, double fy, double rotation)
    {
        double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
        var pts = new[] { (0.0, 0.0), (w, 0.0), (w, h), (0.0, h) }.Select(p =>
        {
            double x = p.Item1 - fx * w, y = p.Item2 - fy * h;
            return new Point3d(anchor.X + x * cos - y * sin, anchor.Y + x * sin + y * cos, anchor.Z);
        });
        return Extents3d.Of(pts);
    }
}

public class DBText : Entity
{
    public Point3d Position { get; set; }
    public Point3d AlignmentPoint { get; set; }
    public string TextString { get; set; } = "";
    public double Height { get; set; }
    public double Rotation { get; set; }
    public ObjectId TextStyleId { get; set; }
    public TextHorizontalMode HorizontalMode { get; set; }
    public TextVerticalMode VerticalMode { get; set; }

    public override void SetDatabaseDefaults(Database db)
    {
        base.SetDatabaseDefaults(db);
        TextStyleId = db.Textstyle;
    }

    /// <summary>Nothing to place here: the extents already read the alignment point.</summary>
    public void AdjustAlignment(Database alternateDatabaseToUse) { }

    private bool Aligned => HorizontalMode != TextHorizontalMode.TextLeft || VerticalMode != TextVerticalMode.TextBase;

    public override Extents3d GeometricExtents
    {
        get
        {
            var w = 0.6 * Height * TextString.Length;
            double fx = HorizontalMode switch
            {
                TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => 0.5,
                TextHorizontalMode.TextRight => 1,
                _ => 0,
            };
            double fy = HorizontalMode == TextHorizontalMode.TextMid ? 0.5 : VerticalMode switch
            {
                TextVerticalMode.TextVerticalMid => 0.5,
                TextVerticalMode.TextTop => 1,
                _ => 0,
            };
            return TextBox.Of(Aligned ? AlignmentPoint : Position, w, Height, fx, fy, Rotation);
        }
    }

    public override void TransformBy(Matrix3d m)
    {
        Position = Position.TransformBy(m);
        AlignmentPoint = AlignmentPoint.TransformBy(m);
        Height *= m.ScaleXY;
        Rotation += m.AngleXY;
    }

    internal override string DxfName => "TEXT";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        TextStyleId = c.Id(TextStyleId);
    }
}

public sealed class AttributeDefinition : DBText
{
    public string Tag { get; set; } = "";
    public string Prompt { get; set; } = "";
    /// <summary>
    /// Always false and get-only in this stub. AutoCAD's `AttributeDefinition.Constant` can be set
    /// to make the attribute's value fixed.
    /// </summary>
    public bool Constant { get; }
    internal override string DxfName => "ATTDEF";

    // A definition is not drawn where the block is inserted.
}

public sealed class AttributeReference : DBText
{
    public string Tag { get; set; } = "";

    /// <summary>The definition's text and look, placed through the reference's transform.</summary>
    public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform)
    {
        Tag = definition.Tag;
        TextString = definition.TextString;
        Height = definition.Height;
        Rotation = definition.Rotation;
        TextStyleId = definition.TextStyleId;
        HorizontalMode = definition.HorizontalMode;
        VerticalMode = definition.VerticalMode;
        Position = definition.Position;
        AlignmentPoint = definition.AlignmentPoint;
        LayerId = definition.LayerId;
        Color = definition.Color;
        TransformBy(blockTransform);
    }

    internal override string DxfName => "ATTRIB";
}

public sealed class MText : Entity
{
    public string Contents { get; set; } = "";
    public Point3d Location { get; set; }
    public double TextHeight { get; set; }
    public double Width { get; set; }
    public double Rotation { get; set; }
    public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
    public ObjectId TextStyleId { get; set; }

    /// <summary>The contents without their codes: \P is a new line; \\, \{ and \} are the characters.</summary>
    public string Text => Contents.Replace("\\P", "\n").Replace("\\{", "{").Replace("\\}", "}").Replace("\\\\", "\\");

    public override void SetDatabaseDefaults(Database db)
    {
        base.SetDatabaseDefaults(db);
        TextStyleId = db.Textstyle;
    }

    // Lines at 5/3 of the height apart; the width is the given one or the longest line's.
    public override Extents3d GeometricExtents
    {
        get
        {
            var lines = Text.Split('\n');
            var w = Width > 0 ? Width : 0.6 * TextHeight * lines.Max(l => l.Length);
            var h = TextHeight * (1 + (lines.Length - 1) * 5.0 / 3);
            var a = (int)Attachment - 1;
            return TextBox.Of(Location, w, h, (a % 3) / 2.0, 1 - (a / 3) / 2.0, Rotation);
        }
    }

    public override void TransformBy(Matrix3d m)
    {
        Location = Location.TransformBy(m);
        TextHeight *= m.ScaleXY;
        Width *= m.ScaleXY;
        Rotation += m.AngleXY;
    }

    internal override string DxfName => "MTEXT";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        TextStyleId = c.Id(TextStyleId);
    }
}

// ---- hatches ----------------------------------------------------------------------------------

public enum HatchPatternType { PreDefined = 1 }

[Flags]
public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2 }

public enum HatchStyle { Normal = 0 }

/// <summary>A fill: a pattern and its loops, kept as points (the loops of polylines are copied in).</summary>
public sealed class Hatch : Entity
{
    internal List<(HatchLoopTypes Type, List<Point2d> Points)> loops = new();

    public HatchPatternType PatternType { get; private set; }
    public string PatternName { get; private set; } = "";
    public double PatternAngle { get; set; }
    public double PatternScale { get; set; } = 1;
    public bool Associative { get; set; }
    public HatchStyle HatchStyle { get; set; }

    public void SetHatchPattern(HatchPatternType patType, string patName)
    {
        if (string.IsNullOrWhiteSpace(patName)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "no pattern name");
        PatternType = patType;
        PatternName = patName;
    }

    /// <summary>
    /// The bulges are dropped in this stub, so every segment of the loop counts as straight.
    /// AutoCAD keeps the bulges as arc segments of the boundary.
    /// </summary>
    public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges) =>
        loops.Add((loopType, vertices.ToList()));

    /// <summary>
    /// This stub accepts only polylines, and it copies just their vertices, not their bulges.
    /// AutoCAD also builds loops from lines, arcs, circles, ellipses and splines.
    /// </summary>
    public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
    {
        var pts = new List<Point2d>();
        foreach (var id in dbObjIds)
        {
            if (id.Object is not Polyline pl) throw new Runtime.Exception(ErrorStatus.InvalidInput, "a loop of a polyline only");
            for (int i = 0; i < pl.NumberOfVertices; i++) pts.Add(pl.GetPoint2dAt(i));
        }
        loops.Add((loopType, pts));
    }

    /// <summary>Refuses a fill without loops or with a loop of fewer than three distinct points.</summary>
    public void EvaluateHatch(bool underEstimateNumLines)
    {
        if (loops.Count == 0 || loops.Any(l => l.Points.Distinct().Count() < 3))
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "the hatch has no closed loop");
    }

    public override Extents3d GeometricExtents => Extents3d.Of(loops.SelectMany(l => l.Points).Select(p => new Point3d(p.X, p.Y, 0)));

    public override void TransformBy(Matrix3d m)
    {
        loops = loops.Select(l => (l.Type, l.Points.Select(p =>
        {
            var q = new Point3d(p.X, p.Y, 0).TransformBy(m);
            return new Point2d(q.X, q.Y);
        }).ToList())).ToList();
        PatternAngle += m.AngleXY;
    }

    internal override string DxfName => "HATCH";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        loops = loops.Select(l => (l.Type, l.Points.ToList())).ToList();
    }
}

// ---- blocks -----------------------------------------------------------------------------------

public sealed class AttributeCollection : IEnumerable
{
    internal List<ObjectId> ids = new();
    private readonly BlockReference owner;
    internal AttributeCollection(BlockReference owner) { this.owner = owner; }

    public ObjectId AppendAttribute(AttributeReference attributeToAdd)
    {
        var id = owner.Need().Add(attributeToAdd, owner.ObjectId);
        ids.Add(id);
        return id;
    }

    public IEnumerator<ObjectId> GetEnumerator() => ids.Where(id => !id.IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class BlockReference : Entity
{
    private AttributeCollection attributes;

    protected BlockReference() { attributes = new(this); }
    public BlockReference(Point3d position, ObjectId blockTableRecord) : this()
    {
        Position = position;
        BlockTableRecord = blockTableRecord;
    }

    public Point3d Position { get; set; }
    public double Rotation { get; set; }
    public Scale3d ScaleFactors { get; set; } = new(1);
    public ObjectId BlockTableRecord { get; internal set; }
    public string Name => ((BlockTableRecord)BlockTableRecord.Object).Name;
    /// <summary>
    /// Always false in this stub, so `DynamicBlockTableRecord` is the block's own record. In
    /// AutoCAD, both reflect whether the inserted block is dynamic.
    /// </summary>
    public bool IsDynamicBlock => false;
    public ObjectId DynamicBlockTableRecord => BlockTableRecord;
    public AttributeCollection AttributeCollection => attributes;

    /// <summary>Block coordinates (from the block's origin) to the drawing: scale, turn, then move to the position.</summary>
    public Matrix3d BlockTransform =>
        Matrix3d.Displacement(Position - Point3d.Origin)
        * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
        * Matrix3d.Scaling(ScaleFactors)
        * Matrix3d.Displacement(Point3d.Origin - ((BlockTableRecord)BlockTableRecord.Object).Origin);

    // The block's entities (attribute definitions left out) through the transform, and the attributes.
    public override Extents3d GeometricExtents
    {
        get
        {
            var m = BlockTransform;
            var pts = new List<Point3d>();
            foreach (ObjectId id in (BlockTableRecord)BlockTableRecord.Object)
            {
                if (id.Object is AttributeDefinition || id.Object is not Entity e) continue;
                Extents3d x;
                try { x = e.GeometricExtents; } catch (Runtime.Exception) { continue; }
                foreach (var cx in new[] { x.MinPoint.X, x.MaxPoint.X })
                    foreach (var cy in new[] { x.MinPoint.Y, x.MaxPoint.Y })
                        pts.Add(new Point3d(cx, cy, x.MinPoint.Z).TransformBy(m));
            }
            foreach (ObjectId id in attributes)
            {
                try { var x = ((Entity)id.Object).GeometricExtents; pts.Add(x.MinPoint); pts.Add(x.MaxPoint); }
                catch (Runtime.Exception) { }
            }
            return Extents3d.Of(pts);
        }
    }

    public override void TransformBy(Matrix3d m)
    {
        Position = Position.TransformBy(m);
        Rotation += m.AngleXY;
        var s = m.ScaleXY;
        ScaleFactors = new Scale3d(ScaleFactors.X * s, ScaleFactors.Y * s, ScaleFactors.Z * s);
        foreach (ObjectId id in attributes) ((Entity)id.Object).TransformBy(m);
    }

    internal override string DxfName => "INSERT";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        BlockTableRecord = c.Id(BlockTableRecord);
        var ids = attributes.ids;
        attributes = new(this) { ids = ids.Select(c.Id).Where(i => !i.IsNull).ToList() };
    }
}

// ---- tables -----------------------------------------------------------------------------------

public enum CellAlignment { MiddleRight = 6 }

public sealed class Cell
{
    public string TextString { get; set; } = "";
    public ObjectId? TextStyleId { get; set; }
    public double? TextHeight { get; set; }
    public CellAlignment? Alignment { get; set; }
}

public sealed class Column { public double Width { get; set; } = 1; }
public sealed class Row { public double Height { get; set; } = 1; }

public sealed class CellRange
{
    internal readonly int TopRow, LeftColumn, BottomRow, RightColumn;
    private CellRange(int top, int left, int bottom, int right) { TopRow = top; LeftColumn = left; BottomRow = bottom; RightColumn = right; }
    public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
        new(topRow, leftColumn, bottomRow, rightColumn);
}

public sealed class CellCollection
{
    private readonly Table table;
    internal CellCollection(Table table) { this.table = table; }
    public Cell this[int row, int column] => table.cells[row, column];
}

/// <summary>A grid of cells hanging down and to the right from its position.</summary>
public sealed class Table : BlockReference
{
    internal Cell[,] cells = new Cell[0, 0];
    internal List<CellRange> merged = new();

    public Table() { }

    public ObjectId TableStyle { get; set; }
    public List<Column> Columns { get; private set; } = new();
    public List<Row> Rows { get; private set; } = new();
    public CellCollection Cells => new(this);

    public void SetSize(int rows, int columns)
    {
        cells = new Cell[rows, columns];
        for (int i = 0; i < rows; i++) for (int j = 0; j < columns; j++) cells[i, j] = new Cell();
        Rows = Enumerable.Range(0, rows).Select(_ => new Row()).ToList();
        Columns = Enumerable.Range(0, columns).Select(_ => new Column()).ToList();
    }

    public void MergeCells(CellRange range) => merged.Add(range);

    /// <summary>
    /// This stub's body is empty, so rows and columns keep the sizes set on them. AutoCAD
    /// recalculates the table's layout from its contents and style here.
    /// </summary>
    public void GenerateLayout() { }

    public override Extents3d GeometricExtents
    {
        get
        {
            double w = Columns.Sum(c => c.Width), h = Rows.Sum(r => r.Height);
            return Extents3d.Of(new[] { Position, new Point3d(Position.X + w, Position.Y - h, Position.Z) });
        }
    }

    public override void TransformBy(Matrix3d m)
    {
        Position = Position.TransformBy(m);
        var s = m.ScaleXY;
        foreach (var c in Columns) c.Width *= s;
        foreach (var r in Rows) r.Height *= s;
    }

    internal override string DxfName => "ACAD_TABLE";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        TableStyle = c.Id(TableStyle);
        var copy = (Cell[,])cells.Clone();
        for (int i = 0; i < copy.GetLength(0); i++)
            for (int j = 0; j < copy.GetLength(1); j++)
            {
                var o = cells[i, j];
                copy[i, j] = new Cell { TextString = o.TextString, TextStyleId = o.TextStyleId is { } s ? c.Id(s) : null, TextHeight = o.TextHeight, Alignment = o.Alignment };
            }
        cells = copy;
        Columns = Columns.Select(x => new Column { Width = x.Width }).ToList();
        Rows = Rows.Select(x => new Row { Height = x.Height }).ToList();
        merged = merged.ToList();
    }
}

// ---- viewports, images, underlays -------------------------------------------------------------

public sealed class Viewport : Entity
{
    public Point3d CenterPoint { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    public Point3d ViewTarget { get; set; }
    public Point2d ViewCenter { get; set; }
    public double CustomScale { get; set; } = 1;
    public bool Locked { get; set; }
    public bool On { get; set; }

    public override Extents3d GeometricExtents => Extents3d.Of(new[]
    {
        new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, 0),
        new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, 0),
    });

    internal override string DxfName => "VIEWPORT";
}

public sealed class RasterImageDef : DBObject
{
    private const string Dictionary = "ACAD_IMAGE_DICT";

    public string SourceFileName { get; set; } = "";
    /// <summary>
    /// This stub only checks that the file exists and then throws `FileNotFound` if it doesn't.
    /// Nothing is read or loaded. AutoCAD loads the image data itself.
    /// </summary>
    public void Load()
    {
        if (!File.Exists(SourceFileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, SourceFileName);
    }

    public static ObjectId GetImageDictionary(Database database)
    {
        var nod = (DBDictionary)database.NamedObjectsDictionaryId.Object;
        return nod.Contains(Dictionary) ? nod.GetAt(Dictionary) : ObjectId.Null;
    }

    public static ObjectId CreateImageDictionary(Database database) =>
        ((DBDictionary)database.NamedObjectsDictionaryId.Object).SetAt(Dictionary, new DBDictionary());

    internal override string DxfName => "IMAGEDEF";
}

/// <summary>An image placed by its frame: the lower left corner and the two sides.</summary>
public sealed class RasterImage : Entity
{
    public ObjectId ImageDefId { get; set; }
    public bool ShowImage { get; set; }
    public CoordinateSystem3d Orientation { get; set; } = new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

    /// <summary>
    /// This stub's body is empty. In AutoCAD, the call switches the reactors that link images to
    /// their definitions on or off.
    /// </summary>
    public static void EnableReactors(bool enable) { }
    public void AssociateRasterDef(RasterImageDef imageDef) => ImageDefId = imageDef.ObjectId;

    public override Extents3d GeometricExtents
    {
        get
        {
            var o = Orientation;
            return Extents3d.Of(new[] { o.Origin, o.Origin + o.Xaxis, o.Origin + o.Yaxis, o.Origin + o.Xaxis + o.Yaxis });
        }
    }

    public override void TransformBy(Matrix3d m)
    {
        var o = Orientation;
        Orientation = new(o.Origin.TransformBy(m), o.Xaxis.TransformBy(m), o.Yaxis.TransformBy(m));
    }

    internal override string DxfName => "IMAGE";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        ImageDefId = c.Id(ImageDefId);
    }
}

public abstract class UnderlayDefinition : DBObject
{
    public string SourceFileName { get; set; } = "";
    public string ItemName { get; set; } = "";
    public bool Loaded { get; private set; }

    /// <summary>Loaded when the file is there.</summary>
    public void Load(string password) => Loaded = File.Exists(SourceFileName);
}

public sealed class PdfDefinition : UnderlayDefinition { internal override string DxfName => "PDFDEFINITION"; }
public sealed class DwfDefinition : UnderlayDefinition { internal override string DxfName => "DWFDEFINITION"; }
public sealed class DgnDefinition : UnderlayDefinition { internal override string DxfName => "DGNDEFINITION"; }

/// <summary>An attached file, measured as the point it is placed at (its drawing is not read).</summary>
public abstract class UnderlayReference : Entity
{
    public ObjectId DefinitionId { get; set; }
    public Point3d Position { get; set; }
    public Scale3d ScaleFactors { get; set; } = new(1);
    public double Rotation { get; set; }

    public override Extents3d GeometricExtents => Extents3d.Of(new[] { Position });

    public override void TransformBy(Matrix3d m)
    {
        Position = Position.TransformBy(m);
        Rotation += m.AngleXY;
        var s = m.ScaleXY;
        ScaleFactors = new Scale3d(ScaleFactors.X * s, ScaleFactors.Y * s, ScaleFactors.Z * s);
    }

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        DefinitionId = c.Id(DefinitionId);
    }
}

public sealed class PdfReference : UnderlayReference { internal override string DxfName => "PDFUNDERLAY"; }
public sealed class DwfReference : UnderlayReference { internal override string DxfName => "DWFUNDERLAY"; }
public sealed class DgnReference : UnderlayReference { internal override string DxfName => "DGNUNDERLAY"; }

public sealed class UnderlayItem
{
    public string Name { get; }
    internal UnderlayItem(string name) { Name = name; }
}

public sealed class UnderlayFile : IDisposable
{
    public IEnumerable<UnderlayItem> Items { get; }
    internal UnderlayFile(IEnumerable<UnderlayItem> items) { Items = items; }
    public void Dispose() { }
}

/// <summary>Reads the items of an underlay file: a PDF's pages by number (counted from its page
/// objects); any other file one item, "Default".</summary>
public sealed class UnderlayHost
{
    private readonly bool pdf;
    private UnderlayHost(bool pdf) { this.pdf = pdf; }

    public static UnderlayHost PdfHost { get; } = new(true);
    public static UnderlayHost DwfHost { get; } = new(false);
    public static UnderlayHost DgnHost { get; } = new(false);

    /// <summary>
    /// The password is ignored in this stub. AutoCAD reads DWF sheets and DGN models as separate
    /// items, whereas this stub gives them a single one.
    /// </summary>
    public UnderlayFile GetFile(string fullPath, string password)
    {
        if (!File.Exists(fullPath)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fullPath);
        if (!pdf) return new(new[] { new UnderlayItem("Default") });
        var text = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(fullPath));
        var pages = System.Text.RegularExpressions.Regex.Matches(text, @"/Type\s*/Page(?![a-zA-Z])").Count;
        return new(Enumerable.Range(1, Math.Max(1, pages)).Select(i => new UnderlayItem(i.ToString())).ToList());
    }
}
