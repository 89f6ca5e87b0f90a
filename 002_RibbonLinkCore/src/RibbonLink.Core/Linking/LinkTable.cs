/*
 * Builds the table that links each PDF page to a sheet. Create seeds each row from PageMatcher's
 * automatic match, and a publish record overrides any match short of an exact link. Rows at
 * Published strength or better are preselected, then every row is rechecked to set its final
 * strength and size check. Choose and MatchAllByNumber edit rows later and recheck each row they
 * change, so Strength and Size follow the new sheet. Placements turns selected rows into
 * page-ordered fits, Warnings flags a sheet selected on several pages, and LinkManifest.Build
 * turns placements plus described viewports into a Publish payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Linking
{
    /// <summary>
    /// One PDF page's row. Sheet, Strength and Size can only be set from inside this assembly,
    /// while Selected is public so callers can tick or untick the row.
    /// </summary>
    public sealed class LinkRow
    {
        public LinkRow(PdfPage page) { Page = page; }

        public PdfPage Page { get; }

        public SheetInfo Sheet { get; internal set; }

        public MatchStrength Strength { get; internal set; }

        public SizeCheck Size { get; internal set; }

        /// <summary>
        /// Uid of the sheet a publish record assigned to this page, or null when no record applied.
        /// Recheck uses it to restore Published strength whenever that sheet is chosen again.
        /// </summary>
        internal string PublishedUid { get; set; }

        public bool Selected { get; set; }

        /// <summary>
        /// Gives empty rather than null when the page has no number, so callers can display or
        /// compare it directly.
        /// </summary>
        public string ReadNumber => Page.Number ?? string.Empty;

        public string ReadName => Page.Name ?? string.Empty;
    }

    /// <summary>
    /// A selected row ready for export: the page, its sheet, the sheet-to-page transform and the
    /// size check that transform was computed from.
    /// </summary>
    public sealed record LinkPlacement(
        PdfPage Page,
        SheetInfo Sheet,
        Affine2 SheetToPage,
        SizeCheck Size);

    public sealed class LinkTable
    {
        /// <summary>
        /// The link passed to Create. Recheck hands it to PageMatcher.Strength so that a page
        /// already carrying this link keeps Exact strength.
        /// </summary>
        private readonly string _link;

        private LinkTable(string link, IReadOnlyList<SheetInfo> sheets, List<LinkRow> rows)
        {
            _link = link;
            Sheets = sheets;
            Rows = rows;
        }

        public IReadOnlyList<SheetInfo> Sheets { get; }

        public IReadOnlyList<LinkRow> Rows { get; }

        public static LinkTable Create(
            PdfPages pages,
            string link,
            IReadOnlyList<SheetInfo> sheets,
            IReadOnlyList<PublishRecord> records = null)
        {
            // Without records no page has a published sheet, so every row keeps its automatic
            // match. The map is looked up by page.Page.
            var published = records == null
                ? new Dictionary<int, SheetInfo>()
                : PageResolver.Published(pages, records, sheets);
            var rows = new List<LinkRow>();

            foreach (var page in pages.Pages)
            {
                var row = new LinkRow(page);
                var match = PageMatcher.Match(page, link, sheets);
                row.Sheet = match.Sheet;
                row.Strength = match.Strength;

                // A publish record overrides every automatic match below Exact, NumberAndName
                // included; an exact link is never replaced.
                if (match.Strength != MatchStrength.Exact && published.TryGetValue(page.Page, out var pub))
                {
                    row.Sheet = pub;
                    row.PublishedUid = pub.Uid;
                    row.Strength = MatchStrength.Published;
                }

                // Only Published, NumberAndName and Exact rows start ticked, and Number- or
                // Name-only guesses wait for the user. The recheck below does not revisit
                // Selected.
                row.Selected = row.Sheet != null && row.Strength >= MatchStrength.Published;
                rows.Add(row);
            }

            var table = new LinkTable(link, sheets, rows);
            // Runs once every row exists. It replaces Strength with PageMatcher.Strength,
            // re-marking a published sheet as Published unless it fits by number and name, and
            // fills Size.
            foreach (var row in rows)
                table.Recheck(row);
            return table;
        }

        /// <summary>
        /// Reassigns the sheet of the row at index row. A null uid, or one not in Sheets, clears
        /// the sheet and deselects the row. PublishedUid is kept, so picking the published sheet
        /// again restores Published strength.
        /// </summary>
        public void Choose(int row, string sheetUid)
        {
            var target = Rows[row];
            target.Sheet = sheetUid == null ? null : Sheets.FirstOrDefault(s => s.Uid == sheetUid);
            target.Selected = target.Sheet != null;
            Recheck(target);
        }

        public int MatchAllByNumber()
        {
            var changed = 0;
            foreach (var row in Rows)
            {
                // Rows at Published strength or above are never overwritten by a number-only
                // guess.
                if (row.Strength >= MatchStrength.Published)
                    continue;
                var sheet = PageMatcher.ByNumber(row.Page.Number, Sheets);
                // A row already selected on that same sheet is not counted, so the result is the
                // number of rows that actually changed.
                if (sheet == null || row.Selected && row.Sheet?.Uid == sheet.Uid)
                    continue;
                row.Sheet = sheet;
                row.Selected = true;
                Recheck(row);
                changed++;
            }

            return changed;
        }

        public int SelectedCount => Rows.Count(r => r.Selected && r.Sheet != null);

        public IReadOnlyList<LinkPlacement> Placements()
        {
            var placements = new List<LinkPlacement>();
            // Sorted by page index, so placements come out in page order whatever the row order
            // is.
            foreach (var row in Rows.OrderBy(r => r.Page.Page))
            {
                if (!row.Selected || row.Sheet == null)
                    continue;
                // Size.Kind comes from this row's last Recheck, so the fit follows the sheet
                // currently chosen.
                var transform = SheetFit.ToPage(row.Sheet.Outline, row.Page, row.Size.Kind);
                placements.Add(new LinkPlacement(row.Page, row.Sheet, transform, row.Size));
            }

            return placements;
        }

        public IReadOnlyList<string> Warnings()
        {
            var warnings = new List<string>();
            // Groups the selected rows by sheet uid; a sheet selected on only one page gives no
            // warning.
            foreach (var group in Rows.Where(r => r.Selected && r.Sheet != null).GroupBy(r => r.Sheet.Uid))
            {
                // Page indices are zero-based but shown one-based: a sheet on indices 0 and 2
                // reads "pages 1, 3".
                var pages = group.Select(r => r.Page.Page + 1).OrderBy(p => p).ToList();
                if (pages.Count <= 1)
                    continue;
                var sheet = group.First().Sheet;
                warnings.Add(L.F("Sheet {sheet} is on pages {pages}.",
                    ("sheet", sheet.Number),
                    ("pages", string.Join(", ", pages))));
            }

            return warnings;
        }

        private void Recheck(LinkRow row)
        {
            // A row with no sheet reports None and an Unknown size of 0.
            if (row.Sheet == null)
            {
                row.Strength = MatchStrength.None;
                row.Size = new SizeCheck(SizeKind.Unknown, 0);
                return;
            }

            row.Strength = PageMatcher.Strength(row.Page, _link, row.Sheet);
            // A page whose published sheet fits only by number, by name or not at all still reads
            // as Published. A NumberAndName or Exact fit ranks higher and is kept.
            if (row.PublishedUid != null && row.Sheet.Uid == row.PublishedUid
                && row.Strength < MatchStrength.NumberAndName)
                row.Strength = MatchStrength.Published;
            row.Size = SizeCheck.Of(
                row.Page.WidthPt, row.Page.HeightPt, row.Page.Rotate,
                row.Sheet.Outline, row.Sheet.Titleblock);
        }
    }

    /// <summary>
    /// The payload of a link PDF and the exact placements applied after export.
    /// </summary>
    public static class LinkManifest
    {
        /// <summary>
        /// Emits one PublishPage per placement, in page order. Viewports are looked up in described
        /// by sheet uid, and a sheet with no entry gets an empty view list. Each described viewport
        /// may expand into several ViewportInfo entries.
        /// </summary>
        public static Publish Build(
            string home,
            string link,
            string pdf,
            IReadOnlyList<LinkPlacement> placements,
            IReadOnlyDictionary<string, SheetInput> described,
            string title = null)
        {
            var pages = new List<PublishPage>();
            foreach (var placement in placements.OrderBy(p => p.Page.Page))
            {
                var views = new List<ViewportInfo>();
                if (described.TryGetValue(placement.Sheet.Uid, out var input))
                    foreach (var viewport in input.Viewports)
                        views.AddRange(PublishBuilder.Viewports(viewport));

                pages.Add(new PublishPage(
                    placement.Page.Page,
                    placement.Sheet.Uid,
                    placement.Sheet.Number,
                    placement.Sheet.Name,
                    placement.Sheet.Outline,
                    placement.SheetToPage,
                    views));
            }

            // A blank or whitespace-only title is stored as null.
            return new Publish(home, link, pdf, pages, string.IsNullOrWhiteSpace(title) ? null : title);
        }
    }
}
