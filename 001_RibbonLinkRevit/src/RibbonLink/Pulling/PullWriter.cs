using System;
using System.Collections.Concurrent;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Pane;
using RibbonLink.Core.Pulling;
using RibbonLink.Core.Settings;

namespace RibbonLink.Pulling
{
    /// <summary>A request to look for files coming back from ribbon.exe.</summary>
    internal sealed class PullOrder
    {
        public PullOrder(string modelKey, PullReason reason) { ModelKey = modelKey; Reason = reason; }
        public string ModelKey { get; }
        public PullReason Reason { get; }

        /// <summary>A pull on activation, a manual one and one for changed
        /// sources ask for every source. Any other applies the decision the pull
        /// triggers make.</summary>
        public bool Force  => Reason == PullReason.Opened || Reason == PullReason.Manual || Reason == PullReason.Sources;

        /// <summary>Whether the pull was asked for by hand.</summary>
        public bool Manual => Reason == PullReason.Manual;
    }

    /// <summary>What a sweep found, for the model it was made for.</summary>
    internal sealed class PullOutcome
    {
        public PullOutcome(string modelKey, PullReason reason, string text, PullReading reading)
        { ModelKey = modelKey; Reason = reason; Text = text; Reading = reading; }

        public string ModelKey { get; }
        public PullReason Reason { get; }
        public string Text { get; }
        public PullReading Reading { get; }
    }

    /// <summary>Runs the steps of a pull that need Revit: an order to gather,
    /// or a reading to apply.</summary>
    internal sealed class PullWriter : IExternalEventHandler
    {
        // Two things are handed to Revit: a PullOrder (an automatic or manual
        // pull, which must ask and read before anything is said) and a
        // PullReading (one that has already been read, to be applied).
        public static readonly ConcurrentQueue<object> Work = new ConcurrentQueue<object>();

        public string GetName() => "Ribbon link (file link)";

        public void Execute(UIApplication app)
        {
            while (Work.TryDequeue(out object? job))
            {
                try
                {
                    if (job is PullOrder order) PullService.Gather(app, order);
                    else if (job is PullReading reading) PullService.Apply(app, reading);
                }
                catch (Exception ex)
                {
                    Log.Write("pull step failed: " + ex);
                }
            }
        }
    }
}
