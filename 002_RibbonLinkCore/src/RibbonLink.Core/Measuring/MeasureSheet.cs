using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Measuring;

/// <summary>A viewport found on a measured drawing: the viewed document, its type, and the scale it sits
/// at. Regions partition the viewport. A missing `view` or `type` reads back as an empty string.</summary>
public sealed record MeasureViewport(string View, string Type, int Scale, IReadOnlyList<MeasureRegion> Regions)
{
    public JObject ToJson() => new JObject
    {
        ["view"] = View,
        ["type"] = Type,
        ["scale"] = Scale,
        ["regions"] = J.Of(Regions, r => r.ToJson()),
    };

    public static MeasureViewport FromJson(JToken token)
    {
        if (token is not JObject o) return null;
        return new MeasureViewport(
            J.Str(o, "view") ?? string.Empty,
            J.Str(o, "type") ?? string.Empty,
            (int)(J.Num(o, "scale") ?? 0),
            J.ListOf(o, "regions", MeasureRegion.FromJson));
    }
}

/// <summary>What the measuring tool reads about one sheet: a record of facts, never a verdict. Fill is null
/// where the sheet has none. Viewports are the drawings on the sheet and the scale each one is at;
/// Markers are the model's cross-references.</summary>
public sealed record MeasureSheet(string Number, string Name, string TitleBlock, Rect Outline, string Pdf,
                                  int Page, IReadOnlyList<MarkerL> Markers, MeasureFill Fill,
                                  IReadOnlyList<MeasureViewport> Viewports, IReadOnlyList<string> Errors)
{
    public JObject ToJson() => new JObject
    {
        ["number"] = Number,
        ["name"] = Name,
        ["title_block"] = TitleBlock,
        ["outline"] = J.Of(Outline),
        ["pdf"] = Pdf,
        ["page"] = Page,
        ["markers"] = J.Of(Markers, m => m.ToJson()),
        ["fill"] = (JToken?)Fill?.ToJson() ?? JValue.CreateNull(),
        ["viewports"] = J.Of(Viewports, v => v.ToJson()),
        ["errors"] = J.Of(Errors),
    };

    public static MeasureSheet FromJson(JToken token)
    {
        if (token is not JObject o) return null;
        var number = J.Str(o, "number");
        var outline = J.ReadRect(o["outline"]);
        if (number == null || outline == null) return null;
        return new MeasureSheet(
            number,
            J.Str(o, "name") ?? string.Empty,
            J.Str(o, "title_block") ?? string.Empty,
            outline.Value,
            J.Str(o, "pdf") ?? string.Empty,
            (int)(J.Num(o, "page") ?? 0),
            J.ListOf(o, "markers", MarkerL.FromJson),
            MeasureFill.FromJson(o["fill"]),
            J.ListOf(o, "viewports", MeasureViewport.FromJson),
            J.Strings(o, "errors"));
    }
}

/// <summary>The direct measuring tool's cost over a batch of elements. CreateMs is writing and attaching
/// them; RegenMs is the regen they force.</summary>
public sealed record MeasureBatch(int Elements, long CreateMs, long RegenMs)
{
    /// <summary>The number of lines drawn in one batch.</summary>
    public const int Lines = 500;

    public JObject ToJson() => new JObject
    {
        ["elements"] = Elements,
        ["create_ms"] = CreateMs,
        ["regen_ms"] = RegenMs,
    };

    public static MeasureBatch FromJson(JToken token)
    {
        if (token is not JObject o || J.Num(o, "elements") is null) return null;

        return new MeasureBatch(
            (int)J.Num(o, "elements").Value,
            (long)(J.Num(o, "create_ms") ?? 0),
            (long)(J.Num(o, "regen_ms") ?? 0));
    }
}

/// <summary>Where the direct calls landed: whether they went to a sheet, and the spaces the run was asked
/// to use. Sheet is null where it was not reported.</summary>
public sealed record MeasureDirectContext(bool? Sheet, IReadOnlyList<string> Asked)
{
    public JObject ToJson() => new JObject
    {
        ["sheet"] = Sheet.HasValue ? new JValue(Sheet.Value) : JValue.CreateNull(),
        ["asked"] = J.Of(Asked),
    };

    public static MeasureDirectContext FromJson(JToken token)
    {
        if (token is not JObject o) return null;

        bool? sheet = o.TryGetValue("sheet", out var s) && s.Type == JTokenType.Boolean ? (bool)s : (bool?)null;
        return new MeasureDirectContext(sheet, J.Strings(o, "asked"));
    }
}
