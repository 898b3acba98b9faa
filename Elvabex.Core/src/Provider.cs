namespace Elvabex.Core;

/// <summary>Who answers in the AI pane: the ELVABEX server's assistant, or the person's own
/// assistant CLI.</summary>
public enum Provider { Elvabex, Claude, Codex, Agy, Grok }
