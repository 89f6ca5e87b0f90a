/*
 * Converts published pages and the viewports placed on them to and from JSON. A PublishPage writes
 * its own fields and then each ViewportInfo through that record's ToJson. Reading mirrors this by
 * handing each element of the viewports array to ViewportInfo.FromJson. Both readers return null,
 * despite their non-nullable return types, when the token is not an object or a required value
 * comes back null. Optional names and numbers fall back to an empty string.
 */
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Protocol
{
    /// <summary>A viewport as it appears on a published sheet: the model-space anchor the deliverables reference, and a transform from
    /// model space to location on the sheet.</summary>
    public sealed record ViewportInfo(string Uid, string View, string Name, double Scale, Rect Box,
        Transform3 ModelToSheet)
    {
        public JObject ToJson() => new JObject
        {
            ["uid"] = Uid,
            ["view"] = View,
            ["name"] = Name,
            ["scale"] = Scale,
            ["bbox"] = J.Of(Box),
            ["model_to_sheet"] = J.Nums(ModelToSheet.ToArray()),
        };

        public static ViewportInfo FromJson(JToken? token)
        {
            // Non-object tokens, including null, yield null rather than throwing.
            if (token is not JObject o) return null!;
            var uid = J.Str(o, "uid");
            var view = J.Str(o, "view");
            var scale = J.Num(o, "scale");
            var box = J.ReadRect(o["bbox"]);
            var t = J.ReadTransform(o["model_to_sheet"]);
            // Only name is optional; uid, view, scale, bbox and the transform must all be present
            // for a viewport to be built.
            if (uid is null || view is null || scale is null || box is null || t is null) return null!;
            return new ViewportInfo(uid, view, J.Str(o, "name") ?? "", scale.Value, box.Value, t.Value);
        }
    }

    /// <summary>One published page: its place in the packet, its sheet, and the mapping from sheet coordinates onto the page.</summary>
    public sealed record PublishPage(int Page, string Sheet, string Number, string Name, Rect Outline,
        Affine2 SheetToPage, System.Collections.Generic.IReadOnlyList<ViewportInfo> Viewports)
    {
        public JObject ToJson() => new JObject
        {
            ["page"] = Page,
            ["sheet"] = Sheet,
            ["number"] = Number,
            ["name"] = Name,
            ["outline"] = J.Of(Outline),
            ["sheet_to_page"] = J.Nums(SheetToPage.ToArray()),
            ["viewports"] = J.Of(Viewports, v => v.ToJson()),
        };

        public static PublishPage FromJson(JToken? token)
        {
            if (token is not JObject o) return null!;
            var page = J.U64(o, "page");
            var sheet = J.Str(o, "sheet");
            var outline = J.ReadRect(o["outline"]);
            var t = J.ReadAffine(o["sheet_to_page"]);
            // Number and name are optional, but page, sheet, outline and the transform are
            // required.
            if (page is null || sheet is null || outline is null || t is null) return null!;
            // The page value is narrowed to int by an explicit cast.
            return new PublishPage((int) page.Value, sheet, J.Str(o, "number") ?? "", J.Str(o, "name") ?? "", outline.Value, t.Value,
                J.ListOf(o, "viewports", ViewportInfo.FromJson));
        }
    }
}
