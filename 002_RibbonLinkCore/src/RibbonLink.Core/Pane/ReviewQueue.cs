/*
 * Holds the reviewer's reviews per pdf path behind one lock, so several callers can share the
 * queue. Reviews go in with Add. A caller reads a copy with Pending, hands it over, then calls
 * Done with the number written. Done removes from the front, so reviews added in the meantime stay
 * queued. Compact and ToLines shape a batch for writing, while ToJson and Parse save and restore
 * the whole queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Pane
{
    /// <summary>The reviewer's replies waiting until the pdf is opened, kept per
    /// pdf - a reply is written against a mark in one pdf and means nothing in
    /// another.</summary>
    public sealed class ReviewQueue
    {
        /// <summary>
        /// Written under "v" by ToJson; Parse does not read it back.
        /// </summary>
        private const int FormatVersion = 1;
        private readonly object _gate = new object();
        /// <summary>
        /// Keys ignore case, so paths differing only in letter case share one list; Done removes a
        /// key once its list is empty.
        /// </summary>
        private readonly Dictionary<string, List<Review>> _byPdf =
            new Dictionary<string, List<Review>>(StringComparer.OrdinalIgnoreCase);

        public int Count
        {
            get
            {
                lock (_gate)
                {
                    int n = 0;
                    foreach (List<Review> list in _byPdf.Values) n += list.Count;
                    return n;
                }
            }
        }

        public void Add(string pdf, Review review)
        {
            lock (_gate)
            {
                if (!_byPdf.TryGetValue(pdf, out List<Review>? list))
                    _byPdf[pdf] = list = new List<Review>();
                list.Add(review);
            }
        }

        public IReadOnlyList<string> Pdfs()
        {
            lock (_gate)
            {
                var pdfs = new List<string>(_byPdf.Keys);
                pdfs.Sort(StringComparer.OrdinalIgnoreCase);
                return pdfs;
            }
        }

        /// <summary>
        /// Returns a copy, so the caller can walk it while others Add; an unknown pdf gives an
        /// empty list.
        /// </summary>
        public IReadOnlyList<Review> Pending(string pdf)
        {
            lock (_gate)
                return _byPdf.TryGetValue(pdf, out List<Review>? list) ? new List<Review>(list) : new List<Review>();
        }

        /// <summary>Forgets the first <paramref name="count"/> replies once they
        /// have been handed over.</summary>
        public void Done(string pdf, int count)
        {
            lock (_gate)
            {
                if (!_byPdf.TryGetValue(pdf, out List<Review>? list)) return;
                // Math.Min stops a count above the pending number from throwing: a count of 5 with
                // 3 pending removes all 3, and the key is then dropped.
                list.RemoveRange(0, Math.Min(count, list.Count));
                if (list.Count == 0) _byPdf.Remove(pdf);
            }
        }

        public bool HasPending(string sheet, string nm)
        {
            // Link and pdf are ignored here; a review for the same sheet and name in any pdf
            // counts, compared ordinally.
            lock (_gate)
                return _byPdf.Values.Any(list => list.Any(r => r.Sheet == sheet && r.Nm == nm));
        }

        /// <summary>Drops a status-only review that a later status for the same
        /// mark replaces, so only the reviewer's final answer is written.</summary>
        public static IReadOnlyList<Review> Compact(IReadOnlyList<Review> reviews)
        {
            var kept = new List<Review>();
            for (int i = 0; i < reviews.Count; i++)
            {
                Review review = reviews[i];
                // Only a status without reply text can be dropped; any review carrying text is
                // always kept.
                bool statusOnly = review.Status != null && (review.Reply == null || review.Reply.Text.Length == 0);
                bool replaced = false;
                for (int j = i + 1; statusOnly && !replaced && j < reviews.Count; j++)
                {
                    Review next = reviews[j];
                    // Example for one mark: [Accepted, Rejected, reply "ok" without status].
                    // Accepted is dropped because Rejected later carries a status. Rejected stays
                    // because the reply after it has none.
                    replaced = next.Sheet == review.Sheet && next.Nm == review.Nm && next.Link == review.Link
                        && (next.Status != null || next.Reply?.Status != null);
                }
                if (!replaced) kept.Add(review);
            }
            return kept;
        }

        public static string ToLines(IReadOnlyList<Review> reviews)
        {
            var builder = new StringBuilder();
            foreach (Review review in reviews) builder.Append(review.ToLine()).Append('\n');
            return builder.ToString();
        }

        public string ToJson()
        {
            lock (_gate)
            {
                var items = new JObject();
                // Pdfs takes the same lock again, which a Monitor allows on one thread; it gives a
                // sorted, stable key order.
                foreach (string pdf in Pdfs())
                {
                    var list = new JArray();
                    foreach (Review review in _byPdf[pdf]) list.Add(review.ToJson());
                    items[pdf] = list;
                }
                return new JObject
                {
                    ["v"] = FormatVersion,
                    ["items"] = items,
                }.ToString(Formatting.Indented);
            }
        }

        public static ReviewQueue Parse(string? json)
        {
            var result = new ReviewQueue();
            if (string.IsNullOrWhiteSpace(json)) return result;
            // An empty or whitespace text, a root that is not an object, or a missing "items"
            // object all yield an empty queue.
            if (!(J.Parse(json!) is JObject root) || !(root["items"] is JObject items)) return result;
            foreach (JProperty property in items.Properties())
            {
                // A value that is not an array is skipped, as is any entry Msg.FromJson does not
                // turn into a Review.
                if (!(property.Value is JArray list)) continue;
                foreach (JToken item in list)
                    if (Msg.FromJson(item) is Review parsed)
                        result.Add(property.Name, parsed);
            }
            return result;
        }
    }
}
