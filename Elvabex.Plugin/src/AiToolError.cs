namespace Elvabex.Plugin;

/// <summary>
/// נכשלה ריצת כלי ב-AutoCAD.
/// </summary>
internal sealed class AiToolError : System.Exception
{
    public AiToolError(string m) : base(m) { }
}
