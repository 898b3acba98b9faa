namespace Elvabex.Core;

/// <summary>One tool the server asks the editor to run.</summary>
public sealed class AiCall
{
    public string? Id;
    public string? Name;
    public Dictionary<string, object?> Input = new();
}

/// <summary>The server's answer to one step of an assistant task.</summary>
public sealed class AiReply
{
    public string? TaskId;
    public string? Error;
    public int CubesSoFar;
    public int Cap;
    public int? CubesCharged;
    public bool Mock;
    public bool Continued;
    public string State = "failed";
    public string Text = "";
    public List<AiCall> Calls = new();
}
