using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Localization;

namespace RibbonLink.Core.Clouds
{
    /// <summary>The "Clouds" choice of the revision clouds dialog: one checkbox turning
    /// revision clouds on, and the model's revisions to choose the one they belong to.
    /// A revision recorded before is kept only while it is still in the model and not
    /// issued; otherwise a notice says why it was dropped.</summary>
    public sealed class CloudStyleModel
    {
        private bool _useRevisionClouds;
        private RevisionOption? _selected;

        public CloudStyleModel(IEnumerable<RevisionOption> revisions, string? current)
        {
            // Sorting by Sequence means LastOrDefault in the setter picks the highest-sequence
            // enabled revision.
            Revisions = revisions.OrderBy(r => r.Sequence).ToList();
            // With nothing recorded, the checkbox starts off and no notice is set.
            if (string.IsNullOrWhiteSpace(current))
                return;

            var existing = Revisions.FirstOrDefault(r => r.Uid == current);
            if (existing == null)
            {
                Notice = L.T(
                    "The revision chosen before is no longer in this model, so the clouds are "
                    + "detail-line arcs until you choose another.");
                return;
            }
            if (existing.Issued)
            {
                Notice = L.F(
                    "The revision chosen before ({sequence}) has been issued and takes no new clouds, "
                    + "so they are detail-line arcs until you choose another.",
                    ("sequence", existing.Sequence));
                return;
            }
            _useRevisionClouds = true;
            _selected = existing;
        }

        /// <summary>Every revision in the model, in sequence order.</summary>
        public IReadOnlyList<RevisionOption> Revisions { get; }

        /// <summary>Some revision can take the new clouds.</summary>
        public bool CanUseRevisionClouds => Revisions.Any(r => r.Enabled);

        /// <summary>Why the recorded revision was not kept: it has gone, or it has been
        /// issued.</summary>
        public string? Notice { get; }

        /// <summary>The checkbox. It can only be turned on while some revision can take
        /// clouds; turning it on with nothing chosen picks the last enabled revision.</summary>
        public bool UseRevisionClouds
        {
            get => _useRevisionClouds;
            set
            {
                // Turning the checkbox on with no enabled revision leaves it off. Turning it off
                // keeps _selected, so turning it on again restores the same choice.
                _useRevisionClouds = value && CanUseRevisionClouds;
                if (_useRevisionClouds && _selected == null)
                    _selected = Revisions.LastOrDefault(r => r.Enabled);
            }
        }

        /// <summary>The selected revision. Only an enabled revision of this model can be
        /// chosen; anything else leaves the selection as it was.</summary>
        public RevisionOption? Selected
        {
            get => _selected;
            set
            {
                // Matching is by Uid, and the model's own instance is stored. Null cannot clear
                // the selection.
                var match = value == null
                    ? null
                    : Revisions.FirstOrDefault(r => r.Uid == value.Uid && r.Enabled);
                if (match != null)
                    _selected = match;
            }
        }

        /// <summary>The revision uid to record, or null when clouds are simple arcs.</summary>
        public string? Result =>
            _useRevisionClouds ? _selected?.Uid : null;

        /// <summary>Clouds that are on need a chosen revision; off, there is nothing to
        /// name.</summary>
        public bool CanAccept => !_useRevisionClouds || _selected != null;
    }
}
