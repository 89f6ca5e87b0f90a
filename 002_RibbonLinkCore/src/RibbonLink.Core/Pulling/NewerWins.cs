using System;
using System.Collections.Generic;
using System.Globalization;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Pulling;

/// <summary>
/// Incoming authoring versus the model's: which is newer, and how two copies
/// of one mark are ordered.
/// </summary>
public static class NewerWins
{
    public static DateTimeOffset? Newest(Mark mark) => Newest(mark.Replies);

    public static DateTimeOffset? Newest(IEnumerable<Reply> replies)
    {
        DateTimeOffset? newest = null;
        foreach (var reply in replies)
        {
            // Replies whose date fails to parse are ignored. With no parseable date the result is
            // null.
            if (!DateTimeOffset.TryParse(reply.Date, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var at))
                continue;
            if (newest is null || at > newest)
                newest = at;
        }
        return newest;
    }

    /// <summary>
    /// Orders two copies of one mark by their Modified dates, then by their
    /// newest reply, then by the source ticks.
    /// </summary>
    public static int Compare(Mark a, long aTicks, Mark b, long bTicks)
    {
        var am = Modified(a);
        var bm = Modified(b);
        // Modified dates decide only when both parse and differ. If either is missing, the newest
        // reply decides.
        if (am is { } amv && bm is { } bmv && amv != bmv)
            return amv.CompareTo(bmv);
        var an = Newest(a);
        var bn = Newest(b);
        if (an != bn)
        {
            // A mark with a dated reply ranks above one without: 1 when only b lacks one, -1 when
            // only a does.
            if (bn is null) return 1;
            return an is null ? -1 : an.Value.CompareTo(bn.Value);
        }
        // Source ticks break the last tie, so the copy from the later source orders higher.
        return aTicks.CompareTo(bTicks);
    }

    public static DateTimeOffset? Modified(Mark mark)
    {
        return DateTimeOffset.TryParse(mark.Modified, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var at)
            ? at
            : null;
    }

    /// <summary>
    /// The model's copy is newer when its newest reply is later than the
    /// incoming mark's, or the incoming mark has no dated reply.
    /// </summary>
    public static bool ModelIsNewer(MarkMeta? model, Mark incoming)
    {
        var modelNewest = model is null ? null : Newest(model.Replies);
        var incomingNewest = Newest(incoming);
        // A null model, or one with no dated reply, is never newer. An equal newest date also goes
        // to the incoming mark.
        return modelNewest is not null && (incomingNewest is null || modelNewest > incomingNewest);
    }
}
