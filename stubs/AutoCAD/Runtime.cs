// A plain stand-in of the CAD host's runtime API for this project (not the real thing):
// the command attribute, the extension-application interface, class names and the host's exception.
namespace Autodesk.AutoCAD.Runtime;

[Flags]
public enum CommandFlags
{
    Modal = 0,
    UsePickSet = 2,
    Session = 0x200000,
    NoHistory = 0x10000,
}

/// <summary>Marks a command; the host runs the method when the global name is typed.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public string GroupName { get; }
    public string GlobalName { get; }
    public CommandFlags Flags { get; }

    public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
    {
        GroupName = groupName;
        GlobalName = globalName;
        Flags = flags;
    }
}

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

public enum ErrorStatus
{
    NotApplicable,
    InvalidInput,
    InvalidExtents,
    KeyNotFound,
    DuplicateKey,
    NullObjectId,
    WasErased,
    NoDatabase,
    FileNotFound,
    NotImplementedYet,
}

/// <summary>The host's own exception, carrying an ErrorStatus.</summary>
public class Exception : System.Exception
{
    public ErrorStatus ErrorStatus { get; }
    public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
    public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
}

/// <summary>A class as the host names it; DxfName is the entity kind (LINE, LWPOLYLINE...).</summary>
public sealed class RXClass
{
    public string Name { get; }
    public string DxfName { get; }
    internal RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
}
