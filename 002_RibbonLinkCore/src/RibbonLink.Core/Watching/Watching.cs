using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Watching
{
    /// <summary>Quiet-period trigger, per key: accumulate events, fire only when the key has been quiet long.</summary>
    public sealed class Debounce<T> where T : notnull
    {
        private readonly Dictionary<T, long> _touched = new Dictionary<T, long>();

        public int Count => _touched.Count;

        public bool Contains(T key) => _touched.ContainsKey(key);

        public void Touch(T key, long nowMs) => _touched[key] = nowMs;

        /// <summary>Keys whose quiet period has elapsed, in the order they were last touched; removed from the set.</summary>
        public IReadOnlyList<T> TakeDue(long nowMs, long quietMs)
        {
            var ready = new List<KeyValuePair<T, long>>();
            foreach (var kv in _touched)
                if (nowMs - kv.Value >= quietMs) ready.Add(kv);
            // Dictionary enumeration order is not guaranteed, so sorting by last-touch time is
            // what gives the order promised above.
            ready.Sort((a, b) => a.Value.CompareTo(b.Value));
            var due = new List<T>(ready.Count);
            // Keys are removed only after the loop, since changing the dictionary while
            // enumerating it throws.
            foreach (var kv in ready) { _touched.Remove(kv.Key); due.Add(kv.Key); }
            return due;
        }

        /// <summary>Milliseconds until the next key comes due, or null when nothing is waiting.</summary>
        public long? NextDueIn(long nowMs, long quietMs)
        {
            long? next = null;
            foreach (long at in _touched.Values)
            {
                // Overdue keys count as 0, never negative. With quietMs 500: touched 200 ms ago
                // gives 300; touched 700 ms ago gives 0.
                long left = Math.Max(0, quietMs - (nowMs - at));
                if (next == null || left < next) next = left;
            }
            return next;
        }

        public void Remove(T key) => _touched.Remove(key);
        public void Clear() => _touched.Clear();
    }

    /// <summary>
    /// Which linked sheets are due to be parsed: a set of marked sheets, or all of them at once, less the
    /// ones exempted while all are due.
    /// </summary>
    public sealed class DirtySheets
    {
        private readonly HashSet<string> _marked = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _exempt = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Set by <see cref="MarkAll"/>: every sheet is due. Cleared by <see cref="Take"/>.</summary>
        public bool All { get; private set; }

        /// <summary>True when some sheets are exempted from the pending sweep of all sheets.</summary>
        public bool HasExemptions => _exempt.Count > 0;

        public bool Any => All || _marked.Count > 0;

        /// <summary>One named sheet is dirty. While all sheets are due, it just stops being exempt.</summary>
        public void Mark(string sheet)
        {
            // The pending sweep of all sheets already covers it, so undoing any exemption is
            // enough.
            if (All) { _exempt.Remove(sheet); return; }   // already due
            _marked.Add(sheet);
        }

        public void MarkAll()
        {
            All = true;
            _marked.Clear();      // subsumed by All
            _exempt.Clear();      // every sheet is due already
        }

        /// <summary>One named sheet is no longer dirty: it is unmarked and, while all sheets are due, exempted.</summary>
        public void Clear(string sheet)
        {
            _marked.Remove(sheet);
            // Exemptions matter only for a pending sweep of all sheets; otherwise unmarking
            // suffices.
            if (All) _exempt.Add(sheet);
        }

        /// <summary>The linked sheets to parse now, in the order given: every one not exempt when all are due,
        /// plus the marked ones. Clears the all-flag and the exemptions, and unmarks what is returned.</summary>
        public IReadOnlyList<string> Take(IEnumerable<string> linked)
        {
            var take = new List<string>();
            foreach (var s in linked)
                if ((All && !_exempt.Contains(s)) || _marked.Contains(s)) take.Add(s);
            All = false;
            _exempt.Clear();
            // Only returned sheets are unmarked; a marked sheet that is not among the linked ones
            // stays marked for a later Take.
            foreach (var s in take) _marked.Remove(s);
            return take;
        }
    }

    /// <summary>
    /// Decides from a transaction's names whether an undo or redo calls for a reconcile, and which of the
    /// touched sheets it concerns.
    /// </summary>
    public static class UndoReconcile
    {
        /// <summary>True for an undo or redo, while connected, of one of our own markup transactions; never
        /// when the markups were removed.</summary>
        public static bool Wanted(IEnumerable<string> transactionNames, bool undoOrRedo, bool connected)
        {
            if (!undoOrRedo || !connected) return false;
            bool ours = false;
            foreach (var n in transactionNames)
            {
                // A remove transaction vetoes the reconcile even when one of our own transactions
                // is among the names, so it returns at once.
                if (n == Names.RemoveTransaction) return false;
                ours |= n == Names.Transaction || n == Names.SyncTransaction;
            }
            return ours;
        }

        /// <summary>Which of the touched sheets are linked, once each, in the order they were touched.</summary>
        public static List<string> Sheets(IEnumerable<string> touched, ICollection<string> linked)
        {
            var names = new List<string>();
            foreach (var s in touched)
                if (!string.IsNullOrEmpty(s) && linked.Contains(s) && !names.Contains(s, StringComparer.Ordinal)) names.Add(s);
            return names;
        }
    }
}
