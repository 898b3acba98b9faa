/*
 * Validates drawing paths the user supplies, reading only file metadata. Normalize is the central
 * gate: it strips quotes, refuses web, device and relative paths, resolves the path with
 * Path.GetFullPath and requires a .dwg or .dxf extension. It returns the full path, or null with
 * the reason in why. PathsIn finds candidates in free text with a regex and passes each through
 * Normalize. Named compares both picked paths and message text through that same Normalize, so
 * different spellings of one path match. CheckFile examines an accepted path, and LinkingClass is
 * a separate test on class names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elvabex.Core {

// Checks of drawing file paths the user names: normalising one path, a quick look at the file, finding
// paths in text, and telling which database classes link an outside file. Nothing here changes a file.
public static class OtherFile {

  /// <summary>
  /// Compared case-insensitively with the part of each path component before its first dot, so
  /// C:\x\nul.dwg is refused as well.
  /// </summary>
  static readonly HashSet<string> Devices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$", "CLOCK$" };

  // A path written in a text: <drive-letter>: or \\server (//server), then ...\name.dwg|dxf. Anything looser is
  // rejected again by Normalize.
  static readonly Regex InText = new Regex(
    @"(?:[A-Za-z]:|[\\/]{2}[^\\/:*?""<>|\s]+)[\\/][^""<>|\r\n*?:]*?\.(?:dwg|dxf)(?![A-Za-z0-9])",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  // Parts of class names that link an outside file.
  static readonly string[] LinkKinds = { "POINTCLOUD", "NAVISWORKS", "COORDINATION", "BIMUNDERLAY",
    "GEOMAPIMAGE", "IMAGE", "UNDERLAY", "OLE2FRAME", "OLEFRAME" };

  /// <summary>
  /// 150 shifted left by 20 bits is 150 × 1,048,576 = 157,286,400 bytes.
  /// </summary>
  public const long MaxBytes = 150L << 20;

  // One named path, exactly as it will be handed over: full regular path, no device names, a drawing
  // file. Anything else is refused with the reason shown to the user.
  public static string Normalize(string path, out string why) {
    why = null;
    // Spaces and quotes are removed in turn, so an input of  "C:\a.dwg"  with surrounding spaces
    // becomes C:\a.dwg.
    string p = (path ?? "").Trim().Trim('"', '\'').Trim();
    if (p.Length == 0) { why = "no path"; return null; }
    // Rejects any control character, including tabs and line breaks.
    if (p.Length > 1024 || p.Any(c => c < 32)) { why = "not a file path"; return null; }
    if (p.IndexOf("://", StringComparison.Ordinal) >= 0 || p.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) {
      why = "only files on this computer or the office network, not web addresses"; return null; }
    // After this step only backslash forms need checking, so //server/share/a.dwg is read as a UNC
    // path.
    p = p.Replace('/', '\\');
    if (p.StartsWith(@"\\?\") || p.StartsWith(@"\\.\") || p.StartsWith(@"\??\")) { why = "device paths are not allowed"; return null; }
    // A drive path needs a letter, a colon and a backslash, so a drive-relative C:a.dwg fails both
    // tests.
    bool unc = p.StartsWith(@"\\"), drive = p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && p[2] == '\\';
    if (!unc && !drive) { why = @"a full path is needed (C:\folder\file.dwg or \\server\share\file.dwg)"; return null; }
    // The colon search starts at index 2, so only the drive colon is allowed; C:\a.dwg:x is
    // refused.
    if (p.IndexOf(':', 2) >= 0 || p.IndexOfAny(new[] { '*', '?', '<', '>', '|', '"' }) >= 0) { why = "not a valid file path"; return null; }
    if (unc) {
      var parts = p.Substring(2).Split('\\');
      // Requires a server, a share and at least one further part; \\server alone, or \\\share with
      // its empty server, is refused.
      if (parts.Length < 3 || parts[0].Length == 0 || parts[1].Length == 0) { why = @"a network path is \\server\share\folder\file.dwg"; return null; }
    }
    string full;
    // Resolves . and .. segments; any exception from resolving counts as an invalid path.
    try { full = Path.GetFullPath(p); } catch (Exception) { why = "not a valid file path"; return null; }
    // Checked again on the resolved form, because that is the value returned.
    if (full.StartsWith(@"\\?\") || full.StartsWith(@"\\.\")) { why = "device paths are not allowed"; return null; }
    foreach (var part in full.Split('\\')) {
      // Only the text before the first dot counts, so a part named COM1.old.dwg is tested as COM1.
      string bare = part.Split('.')[0].Trim();
      if (Devices.Contains(bare) || Regex.IsMatch(bare, @"^(COM|LPT)[0-9¹²³]$", RegexOptions.IgnoreCase)) {
        why = "device names are not allowed"; return null; }
    }
    // The extension is lowercased, so a.DWG passes and a.dwg.bak fails.
    string ext = Path.GetExtension(full).ToLowerInvariant();
    if (ext != ".dwg" && ext != ".dxf") { why = "only DWG or DXF drawings can be opened"; return null; }
    return full;
  }

  // A quick read-only check: the file is there, not a folder, and of a size a drawing can have.
  public static string CheckFile(string full) {
    try {
      var fi = new FileInfo(full);
      if (!fi.Exists) return "the file " + full + " was not found";
      if ((fi.Attributes & FileAttributes.Directory) != 0) return "that is a folder, not a drawing";
      // Megabytes come from a 20-bit shift that rounds down, so a 209,715,200-byte file is
      // reported as 200 MB.
      if (fi.Length > MaxBytes) return "the file is " + (fi.Length >> 20) + " MB; files over " + (MaxBytes >> 20) + " MB are not opened";
      // Anything under 16 bytes is treated as not a drawing.
      if (fi.Length < 16) return "the file is empty or not a drawing";
      return null;
    } catch (Exception e) {
      return "the file could not be checked: " + e.Message;
    }
  }

  // The file paths a text contains, normalised and de-duplicated.
  public static List<string> PathsIn(string text) {
    var outPaths = new List<string>();
    foreach (Match m in InText.Matches(text ?? "")) {
      // The reason is discarded, so matches that Normalize refuses are dropped silently.
      string why; string full = Normalize(m.Value, out why);
      // Duplicates are compared without regard to case, and the first spelling found is the one
      // kept.
      if (full != null && !outPaths.Contains(full, StringComparer.OrdinalIgnoreCase)) outPaths.Add(full);
    }
    return outPaths;
  }

  // Whether a database class links an outside file: references other than block references, and the
  // kinds above; wipeouts never.
  public static bool LinkingClass(string name) {
    // Tested first, so a wipeout name returns false even if a rule below would match it.
    if (string.IsNullOrEmpty(name) || name.IndexOf("WIPEOUT", StringComparison.OrdinalIgnoreCase) >= 0) return false;
    // AcDb class names ending in Reference count, except AcDbBlockReference, which falls through
    // to the kind list.
    if (name.EndsWith("Reference", StringComparison.OrdinalIgnoreCase) && name.StartsWith("AcDb", StringComparison.OrdinalIgnoreCase)
        && !name.Equals("AcDbBlockReference", StringComparison.OrdinalIgnoreCase)) return true;
    return LinkKinds.Any(k => name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
  }

  // Was a path picked or named by the user in one of the messages? Matched the same way Normalize reads
  // it, so "\\office\share\a.dwg" and its forward-slash spelling count as one.
  public static bool Named(string full, IEnumerable<string> personMessages, IEnumerable<string> picked) {
    if (full == null) return false;
    // A picked path that Normalize refuses becomes null and so never equals full, which is already
    // known to be non-null.
    if (picked != null && picked.Any(p => { string why; return string.Equals(Normalize(p, out why), full, StringComparison.OrdinalIgnoreCase); })) return true;
    // Only paths the text regex can find, in drive or UNC form, count as named in a message.
    return personMessages != null && personMessages.Any(m => PathsIn(m).Contains(full, StringComparer.OrdinalIgnoreCase));
  }
}
}
