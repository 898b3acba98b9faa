// A plain stand-in of the CAD host's geometry API for this project (not the real thing):
// points, vectors and matrices doing the ordinary arithmetic the plug-in relies on.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>
/// Holds the value types that drawing code passes around and does their arithmetic directly: points
/// and vectors add, subtract and measure length, and both transform by handing themselves to
/// Matrix3d.Apply, with points taking the translation column and vectors ignoring it. Matrix3d
/// keeps sixteen row-major values in an array, and a null array reads as identity. It builds a
/// rotation as a displacement to the centre, a turn about the normalised axis and a displacement
/// back. Products and Gauss-Jordan inverses make new arrays, and a pivot below 1e-300 makes Inverse
/// throw InvalidInput. Extents3d grows by taking the per-axis minimum and maximum of each added
/// point, and Of throws InvalidExtents when given no points.
/// </summary>
public readonly struct Point2d
{
    public double X { get; }
    public double Y { get; }
    public Point2d(double x, double y) { X = x; Y = y; }
    public double DistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
    public override string ToString() => FormattableString.Invariant($"({X},{Y})");
}

public readonly struct Point3d
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Point3d Origin => new(0, 0, 0);
    public double DistanceTo(Point3d p) => (this - p).Length;
    public Point3d TransformBy(Matrix3d m) => m.Apply(this);
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public override bool Equals(object? o) => o is Point3d p && p == this;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

public readonly struct Vector2d
{
    public double X { get; }
    public double Y { get; }
    public Vector2d(double x, double y) { X = x; Y = y; }
    public static Vector2d YAxis => new(0, 1);
}

public readonly struct Vector3d
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public Vector3d GetNormal() { var l = Length; return l == 0 ? this : new(X / l, Y / l, Z / l); }
    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
    public static Vector3d operator *(double s, Vector3d v) => new(s * v.X, s * v.Y, s * v.Z);
}

public readonly struct Scale3d
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public Scale3d(double factor) : this(factor, factor, factor) { }
    public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
}

/// <summary>A 4x4 affine matrix, row-major, acting on column vectors.</summary>
public readonly struct Matrix3d
{
    private readonly double[] m;   // 16 values; null means identity

    internal Matrix3d(double[] values) { m = values; }
    private double this[int r, int c] => m == null ? (r == c ? 1 : 0) : m[r * 4 + c];

    public static Matrix3d Identity => new(null!);

    public static Matrix3d Displacement(Vector3d v) => new(new double[]
        { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

    public static Matrix3d Scaling(double s, Point3d center) => new(new double[]
        { s, 0, 0, center.X * (1 - s), 0, s, 0, center.Y * (1 - s), 0, 0, s, center.Z * (1 - s), 0, 0, 0, 1 });

    internal static Matrix3d Scaling(Scale3d s) => new(new double[]
        { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });

    // Rodrigues' rotation about an axis through a point.
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var a = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var r = new Matrix3d(new double[]
        {
            t * a.X * a.X + c, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y, 0,
            t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z - s * a.X, 0,
            t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c, 0,
            0, 0, 0, 1,
        });
        var o = center - Point3d.Origin;
        return Displacement(o) * r * Displacement(-1 * o);
    }

    // The plane of the normal (arbitrary axis algorithm) to world coordinates.
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        var z = normal.GetNormal();
        var x = Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64
            ? Vector3d.YAxis.CrossProduct(z).GetNormal()
            : Vector3d.ZAxis.CrossProduct(z).GetNormal();
        var y = z.CrossProduct(x).GetNormal();
        return new(new double[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0, 0, 0, 0, 1 });
    }

    public CoordinateSystem3d CoordinateSystem3d => new(
        new Point3d(this[0, 3], this[1, 3], this[2, 3]),
        new Vector3d(this[0, 0], this[1, 0], this[2, 0]),
        new Vector3d(this[0, 1], this[1, 1], this[2, 1]));

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var r = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                double s = 0;
                for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                r[i * 4 + j] = s;
            }
        return new(r);
    }

    // Gauss-Jordan on the 4x4.
    public Matrix3d Inverse()
    {
        var a = new double[4, 8];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++) { a[i, j] = this[i, j]; a[i, j + 4] = i == j ? 1 : 0; }
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
            if (Math.Abs(a[p, c]) < 1e-300) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            for (int j = 0; j < 8; j++) (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
            var d = a[c, c];
            for (int j = 0; j < 8; j++) a[c, j] /= d;
            for (int r = 0; r < 4; r++)
            {
                if (r == c) continue;
                var f = a[r, c];
                for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
            }
        }
        var o = new double[16];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) o[i * 4 + j] = a[i, j + 4];
        return new(o);
    }

    internal Point3d Apply(Point3d p) => new(
        this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
        this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
        this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);

    internal Vector3d Apply(Vector3d v) => new(
        this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
        this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
        this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);

    // How the matrix scales and turns the plane: the length and angle of the image of the X axis.
    internal double ScaleXY => Apply(Vector3d.XAxis).Length;
    internal double AngleXY { get { var v = Apply(Vector3d.XAxis); return Math.Atan2(v.Y, v.X); } }
}

public readonly struct CoordinateSystem3d
{
    public Point3d Origin { get; }
    public Vector3d Xaxis { get; }
    public Vector3d Yaxis { get; }
    public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
}

public struct Extents3d
{
    public Point3d MinPoint { get; private set; }
    public Point3d MaxPoint { get; private set; }
    public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }

    public void AddPoint(Point3d p)
    {
        MinPoint = new(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
        MaxPoint = new(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
    }

    public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }

    // The box of points; an empty list has no extents.
    internal static Extents3d Of(IEnumerable<Point3d> points)
    {
        Extents3d? e = null;
        foreach (var p in points)
        {
            if (e == null) e = new Extents3d(p, p);
            else { var x = e.Value; x.AddPoint(p); e = x; }
        }
        return e ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);
    }
}

public struct Extents2d
{
    public Point2d MinPoint { get; }
    public Point2d MaxPoint { get; }
    public Extents2d(double minX, double minY, double maxX, double maxY) { MinPoint = new(minX, minY); MaxPoint = new(maxX, maxY); }
}

public class Point2dCollection : List<Point2d>
{
    public Point2dCollection() { }
    public Point2dCollection(IEnumerable<Point2d> points) : base(points) { }
}

public class DoubleCollection : List<double>
{
    public DoubleCollection() { }
    public DoubleCollection(IEnumerable<double> values) : base(values) { }
}
