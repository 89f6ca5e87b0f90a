using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Pane
{
    /// <summary>One review row of the pane. Computed in the lower layer so the
    /// text - status names, the failure words, a reply's author - and the sort
    /// can be tested; the window only puts them in cells.</summary>
    public sealed record PaneRow(
        string Link,
        string Sheet,
        string Nm,
        string Kind,
        string Subject,
        string Author,
        string Status,
        string Comment,
        int Replies,
        SyncKind Sync,
        string SyncText,
        bool DrawnInRevit,
        IReadOnlyList<Reply> Thread)
    {
        /// <summary>A count of zero shows as an empty cell.</summary>
        public string RepliesText =>
            Replies == 0 ? string.Empty : Replies.ToString(CultureInfo.InvariantCulture);

        /// <summary>The localized status name; a value the words list does not know is shown as it is.</summary>
        public string StatusText => ReviewStatuses.Name(Status);
    }

    /// <summary>Builds the pane's rows and the lines of a reply thread.</summary>
    public static class PaneRows
    {
        /// <summary>One thread line: the author, the status in parentheses when
        /// there is one, then the text written.</summary>
        public static string ThreadLine(Reply reply)
        {
            string? status = ReviewStatuses.Canonical(reply.Status);
            if (reply.Text.Length == 0)
                return status != null
                    ? L.F("{author} set the status to {status}", ("author", reply.Author), ("status", ReviewStatuses.Name(status)))
                    : L.F("{author} replied", ("author", reply.Author));
            return $"{reply.Author}{(status == null ? string.Empty : $" ({ReviewStatuses.Name(status)})")}: {reply.Text}";
        }

        /// <summary>The rows ordered by head: a mark without elements orders
        /// last, and marks that tie order by name.</summary>
        public static IReadOnlyList<PaneRow> Build(
            IEnumerable<MarkEntry> entries, SyncStatus status, ReviewQueue? queue)
        {
            var rows = new List<PaneRow>();
            foreach (MarkEntry entry in entries
                .OrderBy(e => e.Elements.Count == 0 ? long.MaxValue : e.Head)
                .ThenBy(e => e.Nm, StringComparer.Ordinal))
            {
                MarkMeta? meta = entry.Meta;
                string? reason = status.Reason(entry.Sheet, entry.Nm);
                SyncKind state;
                string text;
                if (reason != null)
                {
                    state = SyncKind.Failed;
                    text = L.F("Failed: {reason}", ("reason", FailureWords.Show(reason)));
                }
                else if (queue != null && queue.HasPending(entry.Sheet, entry.Nm))
                {
                    state = SyncKind.Queued;
                    text = L.T("Queued for the PDF");
                }
                else if (entry.Edited)
                {
                    state = SyncKind.EditedInRevit;
                    text = L.T("Edited in Revit");
                }
                else
                {
                    state = SyncKind.Synced;
                    text = L.T("Synced");
                }

                rows.Add(new PaneRow(
                    entry.Link,
                    entry.Sheet,
                    entry.Nm,
                    meta?.Kind ?? string.Empty,
                    meta?.Subject ?? string.Empty,
                    meta?.Author ?? string.Empty,
                    string.IsNullOrEmpty(meta?.Status) ? "None" : meta!.Status!,
                    meta?.Comment ?? string.Empty,
                    meta?.Replies.Count ?? 0,
                    state,
                    text,
                    RvtMarks.IsRevitOwned(entry.Nm),
                    meta?.Replies ?? new Reply[0]));
            }
            return rows;
        }
    }

    /// <summary>Where a row stands with the PDF.</summary>
    public enum SyncKind { Synced, Queued, EditedInRevit, Failed }
}
