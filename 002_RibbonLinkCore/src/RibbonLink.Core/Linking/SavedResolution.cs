using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Linking;

/// <summary>One page as it was recorded: its size and its sheet.</summary>
public sealed record SavedPage(double WidthPt, double HeightPt, string Sheet);

/// <summary>
/// What a resolution found, in a form that survives this file.
/// </summary>
public sealed record SavedResolution(string Id, IReadOnlyList<SavedPage> Pages)
{
    /// <summary>
    /// Whether the record was made from these exact pages, judged by the id,
    /// the page count and each page's size. The size is what detects a
    /// revision at the same id and count.
    /// </summary>
    public bool Holds(PdfPages pages)
    {
        // The count is compared first, so a list recorded with a different page count never holds,
        // even when every shown page would match.
        if (!string.Equals(Id, pages.Id, StringComparison.OrdinalIgnoreCase)
            || Pages.Count != pages.Pages.Count) return false;

        foreach (var p in pages.Pages)
        {
            // An index outside the recorded list fails rather than throwing. Sizes pass within
            // SizeCheck.Near, so a drift of a point or two still holds.
            if (p.Page < 0 || p.Page >= Pages.Count
                || !SizeCheck.Near(p.SeenWidthPt, Pages[p.Page].WidthPt)
                || !SizeCheck.Near(p.SeenHeightPt, Pages[p.Page].HeightPt))
                return false;
        }
        // With equal ids and no pages on either side, the record holds.
        return true;
    }
}

/// <summary>
/// One page and its sheet, with how the sheet was found and the size
/// judgement made here rather than in each caller.
/// </summary>
public sealed record ResolvedPage(PdfPage Page, SheetInfo Sheet, ResolvedBy By, SizeCheck Size);

/// <summary>
/// The outcome of resolving pages to sheets: the pages that were placed,
/// the pages left over, and the pages that were contradicted.
/// </summary>
public sealed class PageResolution
{
    internal PageResolution(IReadOnlyList<ResolvedPage> resolved, IReadOnlyList<PdfPage> left,
        int linked, SavedResolution? saved, IReadOnlyList<PdfPage>? contradicted = null)
    {
        Resolved = resolved;
        Left = left;
        LinkedByKey = linked;
        Saved = saved;
        // Contradicted is never null, so callers can enumerate it without a check.
        Contradicted = contradicted ?? [];
    }

    public IReadOnlyList<PdfPage> Contradicted { get; }

    public IReadOnlyList<ResolvedPage> Resolved { get; }
    public IReadOnlyList<PdfPage> Left { get; }
    public int LinkedByKey { get; }

    /// <summary>What is recorded about these pages afterwards.</summary>
    public SavedResolution? Saved { get; }

    /// <summary>
    /// Each placement is built from the size judgement already stored on its resolved page, not
    /// from a fresh check.
    /// </summary>
    public IReadOnlyList<LinkPlacement> Placements()
        => Resolved.Select(r => new LinkPlacement(
            r.Page, r.Sheet, SheetFit.ToPage(r.Sheet.Outline, r.Page, r.Size.Kind), r.Size)).ToList();
}

/// <summary>What a resolved page leans on.</summary>
public enum ResolvedBy { PublishRecord, Remembered, SheetNumber }
