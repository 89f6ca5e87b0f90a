/*
 * Converts a mark's style to and from a JSON object, writing colors as hex strings with J.Hex and
 * parsing them back with J.Unhex.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RibbonLink.Core.Protocol;

/// <summary>A mark's look. A null Fill means no fill.</summary>
public sealed record Style(uint Color, double Opacity, double WidthPt,
                           IReadOnlyList<double> Dash, uint? Fill, double FillOpacity)
{
    public JObject ToJson() => new()
    {
        ["color"] = J.Hex(Color),
        ["opacity"] = Opacity,
        ["width_pt"] = WidthPt,
        ["dash"] = J.Nums(Dash.ToArray()),
        ["fill"] = Fill.HasValue ? new JValue(J.Hex(Fill.Value)) : JValue.CreateNull(),
        ["fill_opacity"] = FillOpacity,
    };

    public static Style? FromJson(JToken? token)
    {
        if (token is not JObject o) return null;
        // Absent fields take defaults: color 0, and opacity, width and fill opacity 1.0.
        return new Style(
            J.Unhex(J.Str(o, "color")) ?? 0,
            J.Num(o, "opacity") ?? 1.0,
            J.Num(o, "width_pt") ?? 1.0,
            J.Numbers(o, "dash"),
            J.Unhex(J.Str(o, "fill")),
            J.Num(o, "fill_opacity") ?? 1.0);
    }
}
