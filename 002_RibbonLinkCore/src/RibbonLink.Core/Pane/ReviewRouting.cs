using System;
using System.Collections.Generic;
using System.Linq;

using RibbonLink.Core.Protocol;
using RibbonLink.Core.Pulling;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Pane
{
    /// <summary>What to do with a reply the reviewer wrote.</summary>
    public enum DeliveryKind
    {
        /// <summary>The live pdf is open - send it now.</summary>
        Send,
        /// <summary>No live pdf, but here is where it can land: the file it was pulled
        /// from, or one already published.</summary>
        Queue,
        /// <summary>Nowhere to take it.</summary>
        Undeliverable,
    }

    public sealed record Delivery(DeliveryKind Kind, IReadOnlyList<string> Pdfs);

    public static class ReviewRouting
    {
        /// <summary>What to do with a reply given whether the live pdf is open.</summary>
        public static Delivery Decide(bool connected, IReadOnlyList<string> targets)
        {
            // Once connected, the targets are not used and the list is empty.
            if (connected) return new Delivery(DeliveryKind.Send, new string[0]);
            return targets.Count == 0
                ? new Delivery(DeliveryKind.Undeliverable, new string[0])
                : new Delivery(DeliveryKind.Queue, targets);
        }

        /// <summary>The pdfs a mark's reply can land in: the existing files its mark
        /// was pulled from, or else the newest existing published file that carries
        /// its sheet.</summary>
        public static IReadOnlyList<string> Targets(
            string sheet, string nm, PullState pull, PublishLog publishes, Func<string, bool> exists)
        {
            // Every source in turn, each pdf once.
            var targets = new List<string>();
            foreach (string source in pull.Sources)
            {
                // A source counts only if its import for this sheet took this mark.
                if (!pull.Imported(source, sheet).Contains(nm)) continue;
                string pdf = PullSources.PdfOf(source);
                // Pdfs are compared ignoring case, as the queue keys are, and a pdf no longer on
                // disk is skipped.
                if (!targets.Contains(pdf, StringComparer.OrdinalIgnoreCase) && exists(pdf))
                    targets.Add(pdf);
            }
            // Pulled sources always win; published files are looked at only when none of them
            // exists.
            if (targets.Count > 0) return targets;

            // Otherwise the newest published pdf that carries the mark's sheet.
            for (int i = publishes.Records.Count - 1; i >= 0; i--)
            {
                // Walks from the last record, so the latest recorded match wins.
                PublishRecord record = publishes.Records[i];
                if (record.Pages.Any(p => p.Sheet == sheet) && exists(record.Pdf))
                    return new[] { record.Pdf };
            }
            return targets;
        }
    }
}
