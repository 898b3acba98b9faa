using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvabex.Core;

/// <summary>What a layer reported about an entity: its stable ids, the import it belongs to, and its fields.</summary>
public sealed class EntityInfo
{
    public string LayerId;
    public string FeatureId;
    public string ImportId;
    public List<KeyValuePair<string, string>> Props = new();

    /// <summary>The bridge sends layer id, feature id, import id, then one "key=value" per field.</summary>
    public static EntityInfo Parse(IList<string> x)
    {
        if (x is null || x.Count < 3)
            return null;
        var info = new EntityInfo { LayerId = x[0] ?? "", FeatureId = x[1] ?? "", ImportId = x[2] ?? "" };
        for (int i = 3; i < x.Count; i++)
        {
            string kv = x[i] ?? "";
            int eq = kv.IndexOf('=');
            if (eq > 0)
                info.Props.Add(new KeyValuePair<string, string>(kv[..eq], kv[(eq + 1)..]));
        }
        return info;
    }

    /// <summary>Layer marks its blocks as "ELVABEX:&lt;layer id&gt;" or "ELVABEX:&lt;layer id&gt;:&lt;feature id&gt;".</summary>
    public static (string Layer, string Feature)? LayerOf(string description)
    {
        if (description is null || !description.StartsWith("ELVABEX:", StringComparison.Ordinal))
            return null;
        var parts = description["ELVABEX:".Length..].Split(':');
        return parts[0].Length == 0 ? null : (parts[0], parts.Length > 1 ? parts[1] : "");
    }

    public static string ItmText(double[] p) =>
        p[0].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ", " +
        p[1].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    public static string WgsText(double[] latLon) =>
        latLon[0].ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture) + ", " +
        latLon[1].ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);
}
