// A plain stand-in of the CAD host's command line for this project (not the real thing). Each
// prompt writes its message to standard output and takes the next line of Editor.Answers, which
// the host fills from standard input: a point "x,y[,z]"; an entity its handle in hex, optionally
// followed by a space and the picked point; a number; an angle in degrees; any text. An empty line
// is Enter; no line left is Esc. Messages go to standard output.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

public sealed class Editor
{
    internal Editor(Document document) { Document = document; }

    /// <summary>The answers to the coming prompts, one line each.</summary>
    public static readonly Queue<string> Answers = new();

    private Point2d center = new(0, 0);
    private double width = 160, height = 100, twist;
    private Point3d target = Point3d.Origin;
    private Vector3d direction = Vector3d.ZAxis;

    public Document Document { get; }

    /// <summary>
    /// Always the identity matrix here, with no setter, so user coordinates are world coordinates.
    /// In the host it follows the current UCS and can be set.
    /// </summary>
    public Matrix3d CurrentUserCoordinateSystem { get; } = Matrix3d.Identity;

    public void WriteMessage(string message) => Console.Write(message);

    /// <summary>
    /// Does nothing here, while the host regenerates the drawing's display.
    /// </summary>
    public void Regen() { }

    public EditorUserInteraction StartUserInteraction(System.Windows.Window window) => new();

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions options) => Point(options);

    public PromptPointResult GetCorner(PromptCornerOptions options) => Point(options);

    public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        var a = Next(options.Message);
        if (a is null) return new() { Status = PromptStatus.Cancel };
        var parts = a.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return new() { Status = options.AllowNone ? PromptStatus.None : PromptStatus.Cancel };
        var picked = Point3d.Origin;
        if (!long.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)
            || !Document.Database.TryGetObjectId(new Handle(h), out var id)
            || (parts.Length == 2 && !TryPoint(parts[1], out picked)))
            return new() { Status = PromptStatus.Error };
        if (options.Allowed.Count > 0)
        {
            using var tr = Document.Database.TransactionManager.StartOpenCloseTransaction();
            var o = tr.GetObject(id, OpenMode.ForRead);
            if (!options.Allowed.Any(c => c.Exact ? o.GetType() == c.Type : c.Type.IsInstanceOfType(o)))
            {
                WriteMessage(options.RejectMessage ?? "");
                return new() { Status = PromptStatus.Error };
            }
        }
        return new() { Status = PromptStatus.OK, ObjectId = id, PickedPoint = picked };
    }

    public PromptDoubleResult GetDouble(PromptDoubleOptions options)
    {
        var a = Next(options.Message);
        if (a is null) return new() { Status = PromptStatus.Cancel };
        if (a.Trim().Length == 0)
            return options.UseDefaultValue ? new() { Status = PromptStatus.OK, Value = options.DefaultValue }
                 : new() { Status = options.AllowNone ? PromptStatus.None : PromptStatus.Cancel };
        if (!double.TryParse(a.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            || (v < 0 && !options.AllowNegative) || (v == 0 && !options.AllowZero))
            return new() { Status = PromptStatus.Error };
        return new() { Status = PromptStatus.OK, Value = v };
    }

    /// <summary>Typed in degrees, given back in radians.</summary>
    public PromptDoubleResult GetAngle(PromptAngleOptions options)
    {
        var a = Next(options.Message);
        if (a is null) return new() { Status = PromptStatus.Cancel };
        if (a.Trim().Length == 0) return new() { Status = options.AllowNone ? PromptStatus.None : PromptStatus.Cancel };
        if (!double.TryParse(a.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            return new() { Status = PromptStatus.Error };
        return new() { Status = PromptStatus.OK, Value = v * Math.PI / 180 };
    }

    /// <summary>
    /// AllowSpaces is ignored here and the whole line is taken, spaces included. In the host, when
    /// AllowSpaces is false, a space ends the input as Enter does.
    /// </summary>
    public PromptResult GetString(PromptStringOptions options)
    {
        var a = Next(options.Message);
        return a is null ? new() { Status = PromptStatus.Cancel } : new() { Status = PromptStatus.OK, StringResult = a };
    }

    /// <summary>The pickfirst selection: none here, since nothing is picked before a command.</summary>
    public PromptSelectionResult SelectImplied() => new() { Status = PromptStatus.Error };

    public ViewTableRecord GetCurrentView() => new()
    {
        CenterPoint = center, Width = width, Height = height, Target = target, ViewDirection = direction, ViewTwist = twist,
    };

    public void SetCurrentView(ViewTableRecord value)
    {
        center = value.CenterPoint; width = value.Width; height = value.Height;
        target = value.Target; direction = value.ViewDirection; twist = value.ViewTwist;
    }

    private PromptPointResult Point(PromptOptions options)
    {
        var a = Next(options.Message);
        if (a is null) return new() { Status = PromptStatus.Cancel };
        if (a.Trim().Length == 0) return new() { Status = options.AllowNone ? PromptStatus.None : PromptStatus.Cancel };
        return TryPoint(a, out var p) ? new() { Status = PromptStatus.OK, Value = p } : new() { Status = PromptStatus.Error };
    }

    private static string Next(string message)
    {
        Console.Write(message);
        var answer = Answers.Count > 0 ? Answers.Dequeue() : null;
        Console.WriteLine(answer ?? "*Cancel*");
        return answer;
    }

    private static bool TryPoint(string text, out Point3d point)
    {
        var n = text.Split(',').Select(x => double.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
        var ok = n.Length is 2 or 3 && !n.Any(double.IsNaN);
        point = ok ? new Point3d(n[0], n[1], n.Length == 3 ? n[2] : 0) : Point3d.Origin;
        return ok;
    }
}

public sealed class EditorUserInteraction : IDisposable
{
    public void Dispose() { }
}

public enum PromptStatus { OK, None, Cancel, Error }

public abstract class PromptOptions(string message)
{
    public string Message { get; } = message;
    public bool AllowNone { get; set; }
}

public sealed class PromptPointOptions(string message) : PromptOptions(message)
{
    public bool UseBasePoint { get; set; }
    public Point3d BasePoint { get; set; }
}

public sealed class PromptCornerOptions(string message, Point3d basePoint) : PromptOptions(message)
{
    public Point3d BasePoint { get; set; } = basePoint;
}

public sealed class PromptAngleOptions(string message) : PromptOptions(message)
{
    public bool UseBasePoint { get; set; }
    public Point3d BasePoint { get; set; }
}

public sealed class PromptDoubleOptions(string message) : PromptOptions(message)
{
    public double DefaultValue { get; set; }
    public bool UseDefaultValue { get; set; }
    public bool AllowNegative { get; set; } = true;
    public bool AllowZero { get; set; } = true;
}

public sealed class PromptStringOptions(string message) : PromptOptions(message)
{
    public bool AllowSpaces { get; set; }
}

public sealed class PromptEntityOptions(string message) : PromptOptions(message)
{
    internal readonly List<(Type Type, bool Exact)> Allowed = new();
    internal string RejectMessage;

    public void SetRejectMessage(string message) => RejectMessage = message;

    public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
}

public class PromptResult
{
    public PromptStatus Status { get; internal set; }
    public string StringResult { get; internal set; }
}

public sealed class PromptPointResult : PromptResult
{
    public Point3d Value { get; internal set; }
}

public sealed class PromptDoubleResult : PromptResult
{
    public double Value { get; internal set; }
}

public sealed class PromptEntityResult : PromptResult
{
    public ObjectId ObjectId { get; internal set; }
    public Point3d PickedPoint { get; internal set; }
}

public sealed class PromptSelectionResult
{
    public PromptStatus Status { get; internal set; }
    public SelectionSet Value { get; }
}

public sealed class SelectionSet(ObjectId[] ids)
{
    public int Count => ids.Length;
    public SelectedObject this[int index] => new(ids[index]);
    public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
}

public sealed class SelectedObject(ObjectId objectId)
{
    public ObjectId ObjectId { get; } = objectId;
}
