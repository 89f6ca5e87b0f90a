using System.Collections.Generic;

using RibbonLink.Core.Protocol;

namespace RibbonLink.Apply
{
    // What the run did, whatever the roll-up: the port writes it into the sidecar and the
    // manifest.
    internal sealed class ApplyOutcome
    {
        public List<string> Ok { get; } = new();
        public List<Failure> Failed { get; } = new();

        // The roll-up can refuse the whole batch. What the protocol promises then is a
        // failure per markup — a reason the customer can read — not a message showing up in
        // no sidecar at all.
        public ApplyOutcome FailRest(IEnumerable<string> all, string reason)
        {
            // Markups that already failed keep their own reason; only the rest get this one.
            var settled = new HashSet<string>();
            foreach (var failure in Failed)
            {
                settled.Add(failure.Nm);
            }

            // Once the batch is refused, nothing stays in Ok.
            Ok.Clear();
            foreach (var name in all)
            {
                // Add is false for a name already failed or repeated in all, so each name fails
                // exactly once.
                if (settled.Add(name))
                {
                    Failed.Add(new Failure(name, reason));
                }
            }

            return this;
        }
    }
}
