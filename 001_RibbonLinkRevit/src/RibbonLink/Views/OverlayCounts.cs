using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Auto;

namespace RibbonLink.Views
{
    /// <summary>
    /// What Revit has asked of the 3D overlay's server, for the test host to read: the
    /// server is called per 3D view per draw pass, so what it was asked and what it answered
    /// is counted here, by view type.
    ///
    /// Counting is off unless the host switched it on.
    /// </summary>
    internal static class OverlayCounts
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, AutoOverlayCalls> Calls =
            new Dictionary<string, AutoOverlayCalls>(StringComparer.Ordinal);

        /// <summary>
        /// volatile makes a switch from the test host visible to server calls on other threads
        /// without a lock.
        /// </summary>
        private static volatile bool _on;
        public static bool On { get { return _on; } }

        public static void Start()
        {
            // The counts are cleared before counting is switched on, so a run never includes
            // counts from an earlier run.
            lock (Gate) Calls.Clear();
            _on = true;
        }

        public static void Stop()
        {
            // Stopping keeps the counts, so Snapshot can still read them afterwards.
            _on = false;
        }

        /// <summary>A copy of the counts, against their view type.</summary>
        public static Dictionary<string, AutoOverlayCalls> Snapshot()
        {
            lock (Gate)
            {
                var copy = new Dictionary<string, AutoOverlayCalls>(StringComparer.Ordinal);
                // Each entry is copied, so the caller's view is not changed by later counts.
                foreach (var entry in Calls) copy[entry.Key] = entry.Value.Copy();
                return copy;
            }
        }

        /// <summary>Whether the overlay was offered to a view of this type: offered is not
        /// drawn, and a delta in what it draws has to say which it was.</summary>
        public static void CanExecute(View view, bool answer)
        {
            Add(view, c => { c.CanExecute++; if (answer) c.CanExecuteTrue++; });
        }

        /// <summary>Zoom to Fit asks in every view, overlay or not.</summary>
        public static void GetBoundingBox(View view)
        {
            Add(view, c => c.GetBoundingBox++);
        }

        /// <summary>A draw pass the overlay was in: flushed buffers against skipped ones is
        /// the shape of the difference between marked and unmarked views.</summary>
        public static void RenderScene(View view, int buffers, bool skipped)
        {
            Add(view, c =>
            {
                c.RenderScene++;
                c.Buffers += buffers;
                if (buffers > 0) c.Flushed++;
                if (skipped) c.Skipped++;
            });
        }

        private static void Add(View view, Action<AutoOverlayCalls> count)
        {
            string type;
            // If the view type cannot be read, the call is counted under "unknown" rather than
            // throwing out of a server call.
            try { type = view.ViewType.ToString(); } catch (Exception) { type = "unknown"; }
            lock (Gate)
            {
                AutoOverlayCalls counts;
                if (!Calls.TryGetValue(type, out counts)) Calls[type] = counts = new AutoOverlayCalls();
                count(counts);
            }
        }
    }
}
