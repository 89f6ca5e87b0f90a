using System;
using System.Collections.Generic;
using System.Globalization;

using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Pane
{
    /// <summary>The five words of the status menu, exchanged in the english form
    /// and shown localized.</summary>
    public static class ReviewStatuses
    {
        /// <summary>Every status the words list offers, the clear entry first -
        /// the order the menu and the colour ladder use.</summary>
        public static readonly IReadOnlyList<string> All =
            new[] { "None", "Accepted", "Rejected", "Cancelled", "Completed" };

        /// <summary>The canonical word, or null for a value the words list does
        /// not carry - matched whole and case-insensitively, so a sentence that
        /// merely contains a word is not one.</summary>
        public static string? Canonical(string? status)
        {
            // A null or blank status matches no word and comes back null. Surrounding spaces are
            // ignored, so " accepted " gives "Accepted".
            foreach (string word in All)
                if (string.Equals(word, status?.Trim(), StringComparison.OrdinalIgnoreCase)) return word;
            return null;
        }

        /// <summary>The display text for a status; a value the words list does
        /// not carry is shown as it is, never thrown away.</summary>
        public static string Name(string? status) =>
            Canonical(status) switch
            {
                "None" => L.T("None"),
                "Accepted" => L.T("Accepted"),
                "Rejected" => L.T("Rejected"),
                "Cancelled" => L.T("Cancelled"),
                "Completed" => L.T("Completed"),
                _ => status ?? string.Empty,
            };
    }

    /// <summary>Reviews the reviewer writes: a reply, or a status and its optional
    /// reply. Plain text, trimmed; the date is an iso timestamp with its offset,
    /// stamped once and kept as-is.</summary>
    public static class Reviews
    {
        /// <summary>A timestamp in the shared iso shape, with its offset.</summary>
        public static string IsoDate(DateTimeOffset when) =>
            when.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

        /// <summary>A status set: the canonical status and a reply that carries it,
        /// with its text when there is one. Nothing for a status the words list
        /// does not carry.</summary>
        public static Review? SetStatus(string link, string sheet, string nm, string status, string? author, DateTimeOffset when, string? text = null)
        {
            string? canonical = ReviewStatuses.Canonical(status);
            if (canonical == null) return null;
            string who = Author(author);
            // The reply is made even with empty text because it carries the status. Compact then
            // treats such a review as status-only.
            return new Review(
                link, sheet, nm, canonical,
                new Reply(who, (text ?? string.Empty).Trim(), IsoDate(when), canonical));
        }

        /// <summary>A reply with no status change. Nothing when it has no text: an
        /// empty reply is not a thread entry.</summary>
        public static Review? AddReply(string link, string sheet, string nm, string? author, string text, DateTimeOffset when)
        {
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0) return null;
            return new Review(link, sheet, nm, null, new Reply(Author(author), trimmed, IsoDate(when), null));
        }

        /// <summary>
        /// A blank or whitespace-only author is stamped as "Revit"; any other author is trimmed.
        /// </summary>
        private static string Author(string? author) =>
            string.IsNullOrWhiteSpace(author) ? "Revit" : author!.Trim();

        /// <summary>Merges a review into a mark's meta without rewriting it: the
        /// updated status when the write has one, and the reply only when the
        /// thread does not already hold the same entry.</summary>
        public static MarkMeta Apply(MarkMeta meta, Review review)
        {
            // The write's own status wins, then its reply's, then the stored one. A plain reply
            // carries neither, so the mark keeps its status.
            string? status = review.Status ?? review.Reply?.Status ?? meta.Status;
            IReadOnlyList<Reply> replies = meta.Replies;
            // The thread is copied, not changed in place. A replayed review whose reply is already
            // there adds nothing.
            if (review.Reply != null && !Contains(replies, review.Reply))
                replies = new List<Reply>(replies) { review.Reply };
            return meta with { Status = status, Replies = replies };
        }

        /// <summary>
        /// Entries match on exact author, text and date; the reply's status is not compared.
        /// </summary>
        private static bool Contains(IReadOnlyList<Reply> replies, Reply reply)
        {
            foreach (Reply one in replies)
                if (one.Author == reply.Author && one.Text == reply.Text && one.Date == reply.Date) return true;
            return false;
        }
    }
}
