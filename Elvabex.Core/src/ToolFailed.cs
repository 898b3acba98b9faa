using System;

namespace Elvabex.Core;

/// <summary>A tool call that failed; its message goes to the model as it is.</summary>
public sealed class ToolFailed : Exception
{
    public ToolFailed(string message) : base(message) { }
}
