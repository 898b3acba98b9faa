using System.Net.Http;
using System.Globalization;

namespace Elvabex.Core;

public static class ProjectData {
  public static readonly string[] UploadExts = { "dxf", "dwg", "zip", "shp", "kml", "kmz", "geojson", "pdf", "png", "jpg", "jpeg", "webp", "tif", "tiff" };
  /// <summary>Hard cap on what is sent; large scans run to tens of MB.</summary>
  public const long UploadMaxBytes = 80L << 20;
  public const string UploadFilter = "קבצים לפרויקט|*.dxf;*.dwg;*.zip;*.shp;*.kml;*.kmz;*.geojson;*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.tif;*.tiff";

  /// <summary>Active projects this surveyor may write to (the phone's picker): global projects only when
  /// they are the surveyor's own, listed after the rest.</summary>
  public static List<ProjectRef> Projects(out string error) =>
    SiteData.Ask(HttpMethod.Get, "/api/core/projects", null, 30, ParseProjects, out error, needOk: false);

  /// <summary>What can be fetched into this session, one row per layer/profile (state lets the client
  /// explain an 'empty' answer instead of silently drawing nothing).</summary>
  public static Manifest Manifest(string id, out string error) =>
    SiteData.Ask(HttpMethod.Get, "/api/core/projects/" + Uri.EscapeDataString(id) + "/pull", null, 45,
      ParseManifest, out error, soft: true);

  /// <summary>Fetches only the requested items in one payload: geometry ready to attach as layers + the
  /// catalog its INSERTs resolve against. Soft: an older core lacks the route, and adding building
  /// context must never fail a session start.</summary>
  public static Pulled Pull(string id, IEnumerable<string> keys, out string error) =>
    SiteData.Ask(HttpMethod.Post, "/api/core/projects/" + Uri.EscapeDataString(id) + "/pull/geometry",
      Json.Obj(new object[] { "items", keys.Cast<object>().ToList() }), 75, ParsePulled, out error, soft: true);

  /// <summary>Null when sendable; otherwise the Hebrew refusal. This list is what the Open dialog's
  /// filter promises. The client catches size here so a huge source is refused before the upload
  /// instead of after a doomed transfer.</summary>
  public static string? UploadRefusal(string path, long size) {
    var ext = Path.GetExtension(path ?? "").TrimStart('.').ToLowerInvariant();
    if (!UploadExts.Contains(ext)) return "סוג קובץ לא נתמך. אפשר: DXF, DWG, SHP (ב-ZIP), KML, GeoJSON, PDF ותמונות";
    if (size <= 0) return "הקובץ ריק";
    if (size > UploadMaxBytes) return "הקובץ גדול מדי (עד 80 MB)";
    return null;
  }

  /// <summary>Puts a local file into the surveyor's active project through the core; the result (or a
  /// Hebrew refusal) comes back. Client-side size/type gating only saves a pointless upload for files the
  /// project would refuse anyway. The original filename travels in its own field; the file part carries a
  /// fixed name with the lowercased extension.
  /// Reads the whole file into memory — the 80 MB cap is what bounds it.</summary>
  public static ProjectFile? Upload(string id, string path, out string error) {
    try {
      var fi = new FileInfo(path);
      error = fi.Exists ? UploadRefusal(path, fi.Length) : "הקובץ לא נמצא";
      if (error != null) return null;
      var form = new MultipartFormDataContent();
      form.Add(new StringContent(fi.Name, System.Text.Encoding.UTF8), "filename");
      form.Add(new ByteArrayContent(File.ReadAllBytes(path)), "file", "upload" + fi.Extension.ToLowerInvariant());
      return SiteData.Ask(HttpMethod.Post, "/api/core/projects/" + Uri.EscapeDataString(id) + "/files",
        null, 180, v => ParseFile(Json.Get(v, "file")), out error, true, form);
    } catch (Exception ex) { Log.Write("upload: " + ex.GetType().Name + ": " + ex.Message); error = "לא הצלחתי לקרוא את הקובץ: " + ex.Message; return null; }
  }

  /// <summary>Stable id for (fingerprint, drawing): versions group under it, so re-saving the same
  /// drawing appends a version instead of piling up near-identical rows on the phone's project.</summary>
  public static string OutputDrawing(string fingerprint, string file) {
    var b = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(
      (fingerprint ?? "").ToLowerInvariant() + "|" + Path.GetFileName(file ?? "").ToLowerInvariant()));
    return string.Concat(b.Take(12).Select(x => x.ToString("x2")));
  }

  /// <summary>Sends one saved sheet as "what was produced" to the core (new version of the drawing
  /// group); 0 on failure with Hebrew wording. MULTIPART, not base64: real sheets run MB..tens of MB.</summary>
  public static int SaveOutput(string id, byte[] png, string drawing, string drawingName, string sheet, string sheetName, out string error) {
    var dims = Pptx.PngSize(png);
    if (dims == null || dims[1] == 0) { error = "התמונה של הגיליון לא נוצרה"; return 0; }
    // Same cap as uploads; the file part has a fixed name, never derived from the output name.
    if (png.Length > UploadMaxBytes) { error = "התמונה גדולה מדי (עד 80 MB)"; return 0; }
    var form = new MultipartFormDataContent();
    void T(string k, string? v) => form.Add(new StringContent(v ?? "", System.Text.Encoding.UTF8), k);
    T("drawing", drawing); T("drawingName", drawingName); T("sheet", sheet); T("sheetName", sheetName);
    T("aspect", ((double)dims[0] / dims[1]).ToString("0.####", CultureInfo.InvariantCulture));
    form.Add(new ByteArrayContent(png), "file", "sheet.png");
    var result = SiteData.Ask<object>(HttpMethod.Post, "/api/core/projects/" + Uri.EscapeDataString(id) + "/outputs",
      null, 180, v => (object)(int)(Json.Num(v, "version") ?? 1), out error, true, form);
    return result is int n ? n : 0;
  }

  public static PullTable? ParseTable(object? t) {
    var pt = new PullTable { Id = Json.Str(t, "id"), Title = Json.Str(t, "title"), TitleAcad = Json.Str(t, "title_acad"), Rows = Rows(t, "rows"), RowsAcad = Rows(t, "rows_acad") };
    return pt.Id != null && pt.Rows.Count > 0 ? pt : null;
  }

  static ProjectFile ParseFile(object? f) {
    var name = Json.Str(f, "filename");
    return name == null ? null! : new ProjectFile { Id = Json.Str(f, "id"), Filename = name, Size = (long)(Json.Num(f, "size") ?? 0) };
  }

  /// <summary>Human size for the file list; KB rounds UP so a real file never shows as 0 KB.</summary>
  public static string SizeText(long n) => n < 1024 ? n + " B"
    : n < 1048576 ? ((n + 1023) / 1024) + " KB"
    : (n / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

  public static List<ProjectRef> ParseProjects(object? v) =>
    v is not List<object> list ? null! : list.Where(p => Json.Str(p, "id") != null && (!Json.Bool(p, "isGlobal") || Json.Bool(p, "isMine")))
      .Select(p => new ProjectRef { Id = Json.Str(p, "id")!, Name = Json.Str(p, "name") ?? "ללא שם",
        City = Json.Str(p, "place", "city"), IsGlobal = Json.Bool(p, "isGlobal") })
      .OrderBy(p => p.IsGlobal).ToList();

  public static Manifest? ParseManifest(object? v) {
    if (!(Json.Arr(v, "items") is List<object> items)) return null;
    var origin = Json.Arr(v, "origin")?.OfType<double>().ToArray();
    var m = new Manifest { ProjectId = Json.Str(v, "project", "id"), Name = Json.Str(v, "project", "name"),
      Origin = origin is { Length: 2 } ? origin : null };
    foreach (var it in items) {
      var item = new PullItem { Key = Json.Str(it, "key"), Group = Json.Str(it, "group") ?? "geometry",
        Name = Json.Str(it, "name"), State = Json.Str(it, "state") ?? "unavailable",
        Reason = Json.Str(it, "reason"), Count = (int)(Json.Num(it, "count") ?? 0) };
      if (item.Key == null || item.Name == null) return null;
      m.Items.Add(item);
    }
    foreach (var f in Json.Arr(v, "files") ?? new List<object>()) { var pf = ParseFile(f); if (pf != null) m.Files.Add(pf); }
    return m;
  }

  public static Pulled? ParsePulled(object? v) {
    var ans = SiteData.ParseAnswer(v);
    var cat = SiteData.ParseCatalog(Json.Get(v, "catalog"));
    return ans != null && cat != null ? new Pulled { Answer = ans, Catalog = cat } : null;
  }

  static List<List<string>> Rows(object? t, string key) => (Json.Arr(t, key) ?? new List<object>())
    .Select(r => r is List<object> row ? row.Select(x => x as string ?? "").ToList() : null!).Where(r => r != null).ToList();

  /// <summary>Lays a pulled table out as a grid of cells scaled to the text height h. The acad rows are
  /// used when logical names are off and they match the logical rows one for one.</summary>
  public static Grid? Layout(PullTable t, double h) {
    var acad = !AcadNames.UseLogical() && t.RowsAcad.Count == t.Rows.Count;
    var rows = acad ? t.RowsAcad : t.Rows;
    int cols = rows.Max(r => r.Count);
    // Flow is RIGHT-to-LEFT: each row is padded to the full width and reversed here once.
    var cells = rows.Select(r => Enumerable.Range(0, cols).Select(i => i < r.Count ? r[i] : "").Reverse().ToList()).ToList();
    var widths = Enumerable.Range(0, cols).Select(c => Math.Max(6 * h, cells.Max(r => r[c].Length) * 0.9 * h + 2 * h)).ToArray();
    double rh = 2 * h;
    return new Grid { Title = AcadNames.DrawnText(t.Title, t.TitleAcad) ?? "", Cells = cells, Widths = widths, RowHeight = rh, Height = rh * (cells.Count + 1) };
  }

  /// <summary>Top-left corners of vertically stacked grids: consecutive tables must not touch. A gap of
  /// three text heights keeps them apart.</summary>
  public static List<double[]> Stack(double[] topLeft, IEnumerable<Grid> grids, double h)
  {
    var tops = new List<double[]>();
    double top = topLeft[1];
    foreach (var g in grids) { tops.Add(new[] { topLeft[0], top }); top -= g.Height + 3 * h; }
    return tops;
  }

  /// <summary>Where the tables start: right of the bounding box, level with its top; the fallback when
  /// there is no box.</summary>
  public static double[] TablesAt(double[]? bbox, double[] fallback, double h) =>
    bbox == null ? fallback : new[] { bbox[2] + 4 * h, bbox[3] };

  public sealed class Grid { public string? Title; public List<List<string>> Cells = null!; public double[] Widths = null!; public double RowHeight, Height; }
}
