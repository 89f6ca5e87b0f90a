/*
 * Carries the measuring region, export settings, fill and L-shaped markers as records that
 * round-trip through Newtonsoft JSON objects with snake_case keys. Each ToJson writes the record's
 * fields, turning geometry into JSON through J helpers. Each FromJson reads the same keys back.
 * Most FromJson methods return null when the token is not an object or a required part cannot be
 * read, while MeasureExport falls back to empty values.
 */
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Measuring
{
    /// <summary>A sheet box and the transform from model to sheet coordinates.</summary>
    public sealed record MeasureRegion(Rect SheetBox, Transform3 ModelToSheet)
    {
        public JObject ToJson() => new JObject
        {
            ["sheet_box"] = J.Of(SheetBox),
            ["model_to_sheet"] = J.Nums(ModelToSheet.ToArray()),
        };

        /// <summary>
        /// Null comes back for a non-object token or when either the box or the transform is
        /// missing or unreadable, so callers must check the result.
        /// </summary>
        public static MeasureRegion FromJson(JToken? token)
        {
            if (token is not JObject o)
                return null;
            var box = J.ReadRect(o["sheet_box"]);
            var transform = J.ReadTransform(o["model_to_sheet"]);
            return box.HasValue && transform.HasValue ? new MeasureRegion(box.Value, transform.Value) : null;
        }
    }

    /// <summary>The paper, zoom and placement an export is made with.</summary>
    public sealed record MeasureExport(string Paper, int Zoom, string Placement)
    {
        public JObject ToJson() => new JObject
        {
            ["paper"] = Paper,
            ["zoom"] = Zoom,
            ["placement"] = Placement,
        };

        /// <summary>
        /// Never returns null: a non-object token gives empty paper and placement with zoom 0, and
        /// a missing key gives the same default for that field alone.
        /// </summary>
        public static MeasureExport FromJson(JToken? token) =>
            token is JObject o ? new MeasureExport(J.Str(o, "paper") ?? string.Empty, (int)(J.Num(o, "zoom") ?? 0), J.Str(o, "placement") ?? string.Empty) : new MeasureExport(string.Empty, 0, string.Empty);
    }

    /// <summary>
    /// A fill over a box: its transparency, an optional read-back value, and whether it is drawn
    /// as an image or as a region.
    /// </summary>
    public sealed record MeasureFill(Rect Box, int Transparency, int? ReadBack, string Kind = MeasureFill.Image)
    {
        public const string Image = "image";
        public const string Region = "region";

        /// <summary>
        /// A missing read-back is written as an explicit JSON null rather than omitted.
        /// </summary>
        public JObject ToJson() => new JObject
        {
            ["box"] = J.Of(Box),
            ["transparency"] = Transparency,
            ["read_back"] = ReadBack.HasValue ? new JValue(ReadBack.Value) : JValue.CreateNull(),
            ["kind"] = Kind,
        };

        public static MeasureFill FromJson(JToken? token)
        {
            if (token is not JObject o)
                return null;
            var box = J.ReadRect(o["box"]);
            var transparency = J.Num(o, "transparency");
            if (!box.HasValue || !transparency.HasValue)
                return null;
            var readBack = J.Num(o, "read_back");
            // Read-back is optional, but box and transparency are required. A fill read without a
            // "kind" key becomes Region, although the constructor's default is Image.
            return new MeasureFill(box.Value, (int)transparency.Value, readBack.HasValue ? (int)readBack.Value : (int?)null, J.Str(o, "kind") ?? Region);
        }
    }

    /// <summary>One L-shaped marker: its corner and the ends of its two legs.</summary>
    public sealed record MarkerL(Pt Corner, Pt X, Pt Y)
    {
        public JObject ToJson() => new JObject
        {
            ["corner"] = J.Of(Corner),
            ["x"] = J.Of(X),
            ["y"] = J.Of(Y),
        };

        public static MarkerL FromJson(JToken? token)
        {
            if (token is not JObject o)
                return null;
            var corner = J.ReadPt(o["corner"]);
            var x = J.ReadPt(o["x"]);
            var y = J.ReadPt(o["y"]);
            // All three points must read back, or the marker is null.
            return corner.HasValue && x.HasValue && y.HasValue ? new MarkerL(corner.Value, x.Value, y.Value) : null;
        }
    }
}
