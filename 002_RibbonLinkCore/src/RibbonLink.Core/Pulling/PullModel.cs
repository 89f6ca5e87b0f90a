using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Pulling;

/// <summary>One source's read, successful or not.</summary>
public sealed record SourceRead(PullSource Source, bool Ok, string Problem, bool Unlinked,
    long SourceTicks, IReadOnlyList<SheetReading> Sheets)
{
    /// <summary>
    /// A failed read carries no sheets, zero ticks and is not marked unlinked, so later phases have
    /// nothing of it to merge.
    /// </summary>
    public static SourceRead Failed(PullSource source, string problem) =>
        new(source, Ok: false, problem, Unlinked: false, SourceTicks: 0, Array.Empty<SheetReading>());

    /// <summary>
    /// The PDF outcome of this read; null until one is assigned.
    /// </summary>
    public PagesOutcome? Pages { get; init; }

    /// <summary>
    /// This returns a copy, so the original read keeps its previous Pages value.
    /// </summary>
    public SourceRead WithPages(PagesOutcome pages) => this with { Pages = pages };
}

/// <summary>
/// What the PDF phase decided for one PDF: its saved resolution, how many
/// pages resolved and which were left unlinked.
/// </summary>
public sealed record PagesOutcome(string Pdf, Linking.SavedResolution? Saved,
    int Resolved, IReadOnlyList<int> NotLinked)
{
    /// <summary>
    /// Pages the resolution reported as contradicted.
    /// </summary>
    public IReadOnlyList<int> Contradicted { get; init; } = Array.Empty<int>();

    /// <summary>
    /// An outcome with no saved resolution, nothing resolved and nothing left unlinked.
    /// </summary>
    public static PagesOutcome AllLinked(string pdf) => new(pdf, Saved: null, 0, Array.Empty<int>());

    /// <summary>
    /// Resolved pages are kept only as a count, while left and contradicted pages are reduced to
    /// their page numbers.
    /// </summary>
    public static PagesOutcome Of(string pdf, Linking.PageResolution resolution) =>
        new(pdf, resolution.Saved, resolution.Resolved.Count,
            resolution.Left.Select(p => p.Page).ToList())
        {
            Contradicted = resolution.Contradicted.Select(p => p.Page).ToList(),
        };

    /// <summary>
    /// Stores each successful read's saved resolution in the next state.
    /// Reads that failed or have no PDF outcome leave their entry untouched.
    /// </summary>
    public static void Remember(PullState next, IEnumerable<SourceRead> reads)
    {
        // The entry is keyed by the PDF alone, with null as the second key part. Saved is passed
        // even when it is null.
        foreach (var r in reads)
            if (r.Ok && r.Pages is { } p)
                next.SetResolution(PullSources.KeyOf(p.Pdf, null), p.Saved);
    }
}

/// <summary>
/// The model's revision and metadata for one mark, and whether it was edited.
/// </summary>
public sealed record ModelMark(string Rev, MarkMeta? Meta, bool Edited = false);
