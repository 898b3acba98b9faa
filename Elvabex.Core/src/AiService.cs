/*
 * Plain data holders with public fields that pass between other parts of the add-in; none has
 * behaviour beyond a string form or a derived flag.
 */
using System;
using System.Collections.Generic;

namespace Elvabex.Core {

// One thing the AI said.
public sealed class AiEvent {
  public enum Kind { Text, Error, Conversation }
  public Kind What;
  public string Value;
  public AiEvent(Kind k, string v) { What = k; Value = v; }
  public override string ToString() { return What + ": " + Value; }
}

// A setup: where to get it, who makes it, under what terms, the manual way to install it, and its
// environment values.
public sealed class Installer {
  public string Url, Maker, Terms, Manual;
  public Dictionary<string, string> Env;
}
// What was found of a tool on this machine.
public sealed class ToolStatus {
  public string Path, Version, Email, Plan;
  public bool SignedIn;
  /// <summary>
  /// Depends on Path alone, so a found path means installed whatever SignedIn or Version hold.
  /// </summary>
  public bool Installed { get { return Path != null; } }
}

// How to start a tool: its config file and contents, its arguments and its standard input.
public sealed class Launch {
  public string ConfigPath, ConfigJson;
  /// <summary>
  /// Starts empty rather than null, as Stdin does, so callers can add arguments at once.
  /// </summary>
  public List<string> Args = new List<string>();
  public string Stdin = "";
}
}
