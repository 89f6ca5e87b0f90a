/*
 * Builds the publish and marks JSON texts with Newtonsoft's JObject. Each public method assembles
 * one object, takes its sheets array from Sheets, and formats the result through Text.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Auto;

/// <summary>
/// The emitted JSON documents. Both are written indented and end with a newline.
/// </summary>
public static class AutoOutputs
{
    /// <summary>
    /// JObject keeps insertion order, so the keys come out as pdf, sheets, delivered.
    /// </summary>
    public static string PublishJson(string pdf, IReadOnlyList<AutoSheetRef> sheets, string delivered)
        => Text(new JObject
        {
            ["pdf"] = pdf,
            ["sheets"] = Sheets(sheets),
            ["delivered"] = delivered,
        });

    public static string MarksJson(IReadOnlyList<AutoSheetRef> sheets, IReadOnlyList<AutoMarkRow> marks)
    {
        var rows = new JArray();
        foreach (var m in marks)
        {
            var o = new JObject
            {
                ["nm"] = m.Nm,
                ["sheet"] = m.Sheet,
                ["sheetUid"] = m.SheetUid,
                ["elements"] = m.Elements,
                ["kinds"] = new JArray(m.Kinds),
                ["rev"] = m.Rev,
                ["kind"] = m.Kind,
                ["edited"] = m.Edited,
            };
            // The box becomes a four-number array ordered MinU, MinV, MaxU, MaxV. Optional fields
            // add a key only when set, so a missing value gives no key rather than a JSON null.
            if (m.Box is Rect b) o["box"] = new JArray(b.MinU, b.MinV, b.MaxU, b.MaxV);
            if (m.Color is not null) o["color"] = m.Color;
            if (m.LineStyles is not null) o["lineStyles"] = new JArray(m.LineStyles);
            rows.Add(o);
        }

        // count comes from marks.Count, so it always equals the length of the marks array.
        return Text(new JObject
        {
            ["count"] = marks.Count,
            ["sheets"] = Sheets(sheets),
            ["marks"] = rows,
        });
    }

    /// <summary>
    /// Each sheet reduces to its number and uid, and an empty list yields an empty array.
    /// </summary>
    private static JArray Sheets(IReadOnlyList<AutoSheetRef> sheets)
    {
        var arr = new JArray();
        foreach (var s in sheets)
            arr.Add(new JObject { ["number"] = s.Number, ["uid"] = s.Uid });
        return arr;
    }

    /// <summary>
    /// Both public methods format through this method, so a change here alters both outputs.
    /// </summary>
    private static string Text(JObject o) => o.ToString(Newtonsoft.Json.Formatting.Indented) + "\n";
}
