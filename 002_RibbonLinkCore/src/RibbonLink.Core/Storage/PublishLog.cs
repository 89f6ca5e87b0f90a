using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Storage
{
    /// <summary>
    /// One publish: every page as it was at that moment.
    /// </summary>
    public sealed record PublishRecord(string Pdf, string Date,
        IReadOnlyList<PublishedPage> Pages, string Id = null)
    {
        /// <summary>The kind of a round that re-sends only the pages whose
        ///  marks changed; such a round is kept off the log.</summary>
        public const string UpdateKind = "update";

        public int PageCount => Pages.Count;

        /// <summary>Whether a round of this kind reaches
        ///  <see cref="PublishLog"/> at all.</summary>
        public static bool IsLogged(string kind) =>
            !string.Equals((kind ?? string.Empty).Trim(), UpdateKind,
                StringComparison.OrdinalIgnoreCase);

        /// <summary>A publish record from a decoded drop.</summary>
        public static PublishRecord From(Publish publish, DateTimeOffset when,
            string id = null) =>
            new PublishRecord(publish.Pdf, when.ToString("o", CultureInfo.InvariantCulture),
                publish.Pages
                    .Select(p => new PublishedPage(p.Sheet,
                        p.Outline.Width * 864d,
                        p.Outline.Height * 864d))
                    .ToList(), id);

        /// <summary>The record that a pdf's read-back pages resolve through.
        ///  A placement's sheet wins for its page; a page still linked to the
        ///  same link keeps its sheet; any other page takes its sheet from the
        ///  earlier record that <see cref="PageResolver"/> finds.</summary>
        public static PublishRecord ForLinkedPdf(string pdf, PdfPages pages,
            string link, IReadOnlyList<LinkPlacement> placements,
            IReadOnlyList<PublishRecord> earlier, DateTimeOffset when)
        {
            // A later placement on the same page overwrites an earlier one.
            var fromThis = new Dictionary<int, string>();
            foreach (var placement in placements)
                fromThis[placement.Page.Page] = placement.Sheet.Uid;
            var fallback = PageResolver.FindRecord(pages, earlier);
            // Sized by the highest page index, not by how many pages were read. Pages 0 and 2 give
            // a count of 3, and page 1 stays an empty sheet of 0 by 0.
            var count = pages.Pages.Count == 0
                ? 0 : pages.Pages.Max(p => p.Page) + 1;
            var published = Enumerable.Range(0, count)
                .Select(_ => new PublishedPage(string.Empty, 0, 0)).ToList();
            foreach (var page in pages.Pages)
            {
                string sheet;
                if (fromThis.TryGetValue(page.Page, out var placed))
                    sheet = placed;
                else if (page.IsLinked
                    && string.Equals(page.Link, link,
                    StringComparison.OrdinalIgnoreCase))
                    sheet = page.Sheet; // still the same sheet
                else
                    sheet = fallback?.Pages[page.Page].Sheet ?? string.Empty;
                // Sizes come from the read-back page, not from the fallback record.
                published[page.Page] = new PublishedPage(sheet,
                    page.SeenWidthPt, page.SeenHeightPt);
            }
            return new PublishRecord(pdf,
                when.ToString("o", CultureInfo.InvariantCulture), published, pages.Id);
        }
    }

    /// <summary>
    /// The publish log: what was sent to the link, so that the states read
    /// back can be related to the sheets that were published.
    /// </summary>
    public sealed class PublishLog
    {
        /// <summary>Rounds kept -- older ones rotate out.</summary>
        public const int Keep = 20;

        // The log's format version.
        private const int FormatVersion = 1;

        public List<PublishRecord> Records { get; } = new List<PublishRecord>();

        /// <summary>The pull state carried in the log
        ///  (<see cref="Pulling.PullState"/>).</summary>
        public Pulling.PullState Pull { get; set; } = new Pulling.PullState();

        /// <summary>
        /// Removing first means a re-published PDF moves to the end as the newest round instead of
        /// keeping its old place.
        /// </summary>
        public void Add(PublishRecord record)
        {
            // Re-publishing a PDF replaces its earlier round.
            Records.RemoveAll(r => string.Equals(r.Pdf, record.Pdf,
                StringComparison.OrdinalIgnoreCase));
            Records.Add(record);
            // Oldest rounds sit at the front. Adding a 21st round drops index 0 and leaves 20.
            if (Records.Count > Keep)
                Records.RemoveRange(0, Records.Count - Keep);
        }

        /// <summary>The sheet publish uids that were ever sent.</summary>
        public HashSet<string> Sheets()
        {
            // Ordinal, so uids differing in case stay distinct. Pages with an empty sheet are left
            // out.
            var sheets = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in Records)
                foreach (var page in record.Pages)
                    if (page.Sheet.Length > 0)
                        sheets.Add(page.Sheet);
            return sheets;
        }

        public string ToJson()
        {
            var items = new JArray();
            foreach (var record in Records)
            {
                var pages = new JArray();
                foreach (var page in record.Pages)
                    pages.Add(new JObject
                    {
                        ["sheet"] = page.Sheet,
                        ["w"] = page.WidthPt,
                        ["h"] = page.HeightPt,
                    });
                var item = new JObject
                {
                    ["pdf"] = record.Pdf,
                    ["date"] = record.Date,
                    ["count"] = record.PageCount,
                    ["pages"] = pages,
                };
                // No id is written when there is none; Parse normalizes ids, so a stored id comes
                // back trimmed and lower-cased.
                if (record.Id != null) item["id"] = record.Id;
                items.Add(item);
            }
            var root = new JObject { ["v"] = FormatVersion, ["items"] = items };
            // An empty pull state is left out of the file.
            if (!Pull.IsEmpty)
                root["pull"] = Pull.ToJson();
            return J.Serialize(root);
        }

        public static PublishLog Parse(string json)
        {
            var log = new PublishLog();
            if (string.IsNullOrWhiteSpace(json)) return log;
            if (!(J.Parse(json) is JObject root)) return log;
            // Read before the items check, so a log with no items still keeps its pull state.
            log.Pull = Pulling.PullState.FromJson(root["pull"]);
            if (!(root["items"] is JArray items)) return log;
            foreach (var token in items)
            {
                if (!(token is JObject o)) continue;
                var pdf = J.Str(o, "pdf");
                // A round without a pdf name cannot be matched by Add, so it is skipped.
                if (pdf == null) continue;
                var pages = J.ListOf(o, "pages", ReadPage);
                log.Records.Add(new PublishRecord(pdf,
                    J.Str(o, "date") ?? string.Empty, pages,
                    NormalizeId(J.Str(o, "id"))));
            }
            // A stored log may hold more rounds than are kept.
            if (log.Records.Count > Keep)
                log.Records.RemoveRange(0, log.Records.Count - Keep);
            return log;
        }

        /// <summary>The id a round is recognised by: trimmed and
        ///  lower-cased, null when empty.</summary>
        public static string NormalizeId(string id)
        {
            // " AbC " becomes "abc"; a blank id becomes null.
            var clean = id?.Trim().ToLowerInvariant();
            return string.IsNullOrEmpty(clean) ? null : clean;
        }

        private static PublishedPage ReadPage(JToken t)
        {
            if (!(t is JObject o)) return null;
            var sheet = J.Str(o, "sheet");
            // A page without a sheet field is unreadable. A missing width or height reads as 0.
            if (sheet == null) return null;
            return new PublishedPage(sheet, J.Num(o, "w") ?? 0, J.Num(o, "h") ?? 0);
        }
    }
}
