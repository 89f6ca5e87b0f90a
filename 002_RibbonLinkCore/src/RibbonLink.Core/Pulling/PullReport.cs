using RibbonLink.Core.Localization;

namespace RibbonLink.Core.Pulling;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>What a pull did in one document: how many files there were and what became of each mark.</summary>
public sealed class PullReport
{
    public int SourcesRead { get; set; }     // Distinct PDF files actually read.
    public int SourcesSkipped { get; set; }  // Unchanged since the last time: not opened at all.
    public int Written { get; set; }
    public int Removed { get; set; }
    public int Unchanged { get; set; }
    public int KeptNewer { get; set; }
    public int ReviewsWritten { get; set; }  // Replies brought back into their PDFs.
    public int ReviewsWaiting { get; set; }  // Replies on the sheets not yet written, still waiting.
    public int PagesPlaced { get; set; }     // Master pages placed by their publish record or sheet number.
    public int PagesReordered { get; set; }
    public List<string> Problems { get; } = new();   // PDFs or folders that could not be read.

    /// <summary>PDFs that open and carry marks but contain no linked pages. External PDFs do that legitimately (they are edited in
    /// place), so it is reported as a note rather than hidden.</summary>
    public List<string> UnlinkedPdfs { get; } = new();

    /// <summary>Pages reading this master's marks whose geometry coincides with none of its published sheets.</summary>
    public List<PagesNotLinked> NotLinked { get; } = new();

    /// <summary>Every master PDF this pull read with nothing linked into it, whichever of the two reasons applies: unlinked pages, or
    /// pages no published sheet matches. It is what the confirm dialog offers Link PDF... on.</summary>
    public IReadOnlyList<string> PdfsToLink => UnlinkedPdfs
        .Concat(NotLinked.Select(n => n.Pdf))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
    /// <summary>
    /// Any problem fails the pull, even if other files were written.
    /// </summary>
    public bool Failed => Problems.Count > 0;
    /// <summary>
    /// Marks left as they were or kept newer, and pages placed, do not count as a change.
    /// </summary>
    public bool Changed => Written + Removed + ReviewsWritten > 0;

    public string Summary()
    {
        var text = new StringBuilder();
        // With nothing read and nothing skipped, a hint replaces the counts.
        if (SourcesRead == 0 && SourcesSkipped == 0)
            text.Append(L.T("No PDFs to read: publish sheets, link a PDF, or add a review folder."));
        else
        {
            // The written count is always shown, even at zero; the other counts appear only when
            // above zero.
            var parts = new List<string> { L.N("{n} markup written", "{n} markups written", Written) };
            if (Removed > 0) parts.Add(L.F("{n} removed", ("n", Removed)));
            if (Unchanged > 0) parts.Add(L.F("{n} already there", ("n", Unchanged)));
            if (KeptNewer > 0) parts.Add(L.F("{n} kept (newer replies here)", ("n", KeptNewer)));
            text.Append(L.F("Read {files}: {details}.", ("files", L.N("{n} file", "{n} files", SourcesRead)), ("details", string.Join(L.T(", "), parts))));
            if (SourcesSkipped > 0) text.Append(' ').Append(L.N("{n} file unchanged.", "{n} files unchanged.", SourcesSkipped));
        }
        if (ReviewsWritten > 0) text.Append(' ').Append(L.N("{n} reply written into the PDFs.", "{n} replies written into the PDFs.", ReviewsWritten));
        if (ReviewsWaiting > 0) text.Append(' ').Append(L.N("{n} reply still waiting to be written.", "{n} replies still waiting to be written.", ReviewsWaiting));
        if (PagesPlaced > 0) text.Append(' ').Append(L.N("{n} page placed on sheets by the publish record or the sheet number.", "{n} pages placed on sheets by the publish record or the sheet number.", PagesPlaced));
        if (PagesReordered > 0) text.Append(' ').Append(L.N("{n} page was matched by its sheet number, not by the publish record: another app reordered the pages.", "{n} pages were matched by their sheet numbers, not by the publish record: another app reordered them.", PagesReordered));
        if (UnlinkedPdfs.Count > 0) text.Append(' ').Append(L.N("{n} PDF with no linked pages.", "{n} PDFs with no linked pages.", UnlinkedPdfs.Count));
        // Unlinked pages and problems each get their own line after the sentences.
        foreach (var n in NotLinked) text.Append('\n').Append(n.Describe());
        foreach (var p in Problems) text.Append('\n').Append(p);
        return text.ToString();
    }
}

/// <summary>A master PDF whose reply geometry no published sheet matches.</summary>
public sealed record PagesNotLinked(string Pdf, IReadOnlyList<int> Pages)
{
    /// <summary>One line for the report, pages printed as the masters show them (1-based).</summary>
    public string Describe()
    {
        // Pages are kept 0-based and shown 1-based, with invariant digits: pages {2, 0} print as
        // "1, 3".
        var shown = string.Join(", ", Pages.OrderBy(p => p).Select(p => (p + 1).ToString(CultureInfo.InvariantCulture)));
        var file = WinPath.GetFileName(Pdf);
        // The wording follows the number of entries in Pages.
        return Pages.Count == 1
            ? L.F("{file}: page {pages} not linked: open Link PDF... to match it.", ("file", file), ("pages", shown))
            : L.F("{file}: pages {pages} not linked: open Link PDF... to match them.", ("file", file), ("pages", shown));
    }
}
