using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Apply;
using RibbonLink.Core.Clouds;
using RibbonLink.Core.Views;
using RibbonLink.Storage;

namespace RibbonLink.Views
{
    /// <summary>
    /// One mark's part of the sheet, as a plan.
    /// </summary>
    internal sealed class SheetMark
    {
        public SheetMark(Core.Protocol.Mark mark, IReadOnlyList<PlannedPrim> prims, IReadOnlyDictionary<int, Autodesk.Revit.DB.ElementId> imageTypes)
        {
            Mark = mark;
            Prims = prims;
            ImageTypes = imageTypes;
        }

        public Core.Protocol.Mark Mark { get; }
        public IReadOnlyList<PlannedPrim> Prims { get; }
        public IReadOnlyDictionary<int, Autodesk.Revit.DB.ElementId> ImageTypes { get; }
    }

    /// <summary>
    /// What copying in views left behind, for the status line.
    /// </summary>
    internal sealed class ViewCopyTally
    {
        public int Marks { get; set; }
        public int Elements { get; set; }
        public int Removed { get; set; }
        public int NoViewport { get; set; }
        public int Refused { get; set; }
        public int Failed { get; set; }

        /// <summary>
        /// Elements is left out because it grows only alongside Marks. Removed copies alone still
        /// count as something to report.
        /// </summary>
        public bool Any => Marks + Removed + NoViewport + Refused + Failed > 0;

        public override string ToString()
        {
            // With 5 elements for 2 marks in 1 view, this reads "5 copies drawn for 2 markups in 1
            // views".
            string text = Elements + " copies drawn for " + Marks + " markups in " + Views.Count + " views";
            if (Removed > 0) text += ", " + Removed + " old copies removed";
            if (NoViewport > 0) text += ", " + NoViewport + " markups in no viewport";
            if (Refused > 0) text += ", " + Refused + " markups refused by their view";
            if (Failed > 0) text += ", " + Failed + " copies failed";
            return text;
        }

        /// <summary>
        /// Views holds UniqueIds compared ordinally, so a view is counted once however many marks
        /// it receives.
        /// </summary>
        public HashSet<string> Views { get; } = new HashSet<string>(System.StringComparer.Ordinal);
    }

    /// <summary>
    /// Keeps the copies drawn in views of what a sheet's markups say, one sub-transaction
    /// at a time. A copy made in a view Revit removed is replaced, not left behind:
    /// Revit keeps no record of what it deleted with a view, so the sheet's record is
    /// the only thing that remembers the element ever existed.
    /// </summary>
    internal sealed class ViewCopier
    {
        private readonly Document _doc;
        private readonly ViewSheet _sheet;
        private readonly string _link;
        private readonly ViewCopyMode _mode;
        private readonly Dictionary<string, Styles> _styles = new Dictionary<string, Styles>(System.StringComparer.Ordinal);
        private List<ViewRegion> _regions;

        public ViewCopier(Document doc, ViewSheet sheet, string link, ViewCopyMode mode)
        {
            _doc = doc;
            _sheet = sheet;
            _link = link;
            _mode = mode;
        }

        public ViewCopyTally Tally { get; } = new ViewCopyTally();

        /// <summary>Whether the model changed, so the caller can avoid saving when it need not.</summary>
        public bool Changed { get; private set; }

        /// <summary>
        /// Brings one published number in line with what it says now: its copies go,
        /// and come back only when the mark is still a markup and its mode still
        /// draws into views. Never fails the sync that called it.
        /// </summary>
        public void Sync(string nm, SheetMark mark)
        {
            try
            {
                // The copy index for this sheet and number is the only record of copies this sync
                // can take down.
                CopyIndex index = MarkStore.Copies(_doc);
                IReadOnlyList<CopyRef> existing = index.Of(_sheet.UniqueId, nm);

                // Most numbers have nothing to take down and, with views off, never
                // will: the index is an answer, so they cost nothing.
                bool keep = mark != null && ViewModes.InViews(_mode);
                // A null mark means the number no longer draws, and a mode without views draws
                // nothing.
                if (existing.Count == 0 && !keep) return;

                using (SubTransaction transaction = new SubTransaction(_doc))
                {
                    transaction.Start();
                    try
                    {
                        // Ids whose elements Revit already removed are dropped here. Removed
                        // counts only the copies this sync actually deleted.
                        List<ElementId> found = ViewCopyFinder.Existing(_doc, existing);
                        MarkupFinder.Delete(_doc, found);

                        var drawn = keep ? Draw(mark) : new List<CopyRef>();
                        // The commit comes before index.Set, so the record changes only once the
                        // model write has gone through.
                        transaction.Commit();

                        // Views Revit removed on their own leave entries behind;
                        // replacing the record for the number drops them with it.
                        index.Set(_sheet.UniqueId, nm, drawn);

                        Tally.Removed += found.Count;
                        Changed = Changed || found.Count > 0 || drawn.Count > 0;
                    }
                    catch (Exception)
                    {
                        // The rollback undoes any partial delete or draw, and the rethrow sends
                        // the failure to the outer handler that counts it.
                        transaction.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception error)
            {
                // A failed number counts once here, on top of any parts already counted inside
                // Draw.
                Tally.Failed++;
                // The write may have been rolled back; the answer must not.
                MarkStore.InvalidateCopies(_doc);
                Log.Write(nm + ": copies in views not updated: " + error.Message);
            }
        }

        private List<CopyRef> Draw(SheetMark sheetMark)
        {
            var drawn = new List<CopyRef>();

            string reason;
            // A plan can be missing with or without a reason. Either way the mark counts as in no
            // viewport.
            ViewCopyPlan plan = ViewPlanner.Plan(sheetMark.Prims, Regions(), out reason);
            if (plan == null)
            {
                if (reason != null) Log.Write(sheetMark.Mark.Nm + ": " + reason);
                Tally.NoViewport++;
                return drawn;
            }

            // The region's view may no longer resolve to a View. The mark is then counted as in no
            // viewport, not as failed.
            View view = _doc.GetElement(plan.Region.ViewUid) as View;
            if (view == null)
            {
                Tally.NoViewport++;
                return drawn;
            }

            foreach (string skip in plan.Skipped)
                Log.Write(sheetMark.Mark.Nm + ": " + skip + " (left out of " + view.Name + ")");

            ViewFrame frame = plan.Region.Frame;
            var builder = new PrimBuilder(_doc, view, StylesOf(view),
                Xyz(frame.Origin), Xyz(frame.Right), Xyz(frame.Up), plan.ModelPerSheet, ViewPlanner.MaxModelFt);

            Core.Protocol.Mark mark = sheetMark.Mark;

            // One prim can produce several elements. Each element keeps the part it came from so
            // that part can be tagged and recorded.
            var made = new List<(int Part, Element Element)>();
            foreach (PlannedPrim item in plan.Prims)
            {
                try
                {
                    ElementId imageType;
                    // A part with no image type passes null to the builder.
                    sheetMark.ImageTypes.TryGetValue(item.Part, out imageType);

                    foreach (Element element in builder.Build(item.Prim, mark, imageType))
                        made.Add((item.Part, element));
                }
                catch (Exception error)
                {
                    // One part failing must not cost the others.
                    Tally.Failed++;
                    Log.Write(mark.Nm + " part " + item.Part + " (" + item.Prim.GetType().Name +
                        ") not drawn in " + view.Name + ": " + error.Message);
                }
            }

            // Only the element the view keeps identifies the copy; a type held back
            // purely as a symbol is not one.
            made.RemoveAll(p => p.Element is ElementType);

            // Record nothing when the view took nothing, so the sheet does not keep
            // claiming a copy that is not there.
            if (made.Count == 0)
            {
                Tally.Refused++;
                return drawn;
            }

            // Named the way the mark panel names what it marks on the sheet.
            string comments = "Red Ribbon markup: " + mark.Subject +
                (mark.Author.Length > 0 ? " (" + mark.Author + ")" : string.Empty);

            foreach (var pair in made)
            {
                // The tag ties the element to its mark number, link, sheet, revision, part, view
                // and colour, and the finder reads this tag back.
                int part = pair.Part; Element element = pair.Element;
                ElementTag.Write(element, new Core.Storage.TagData(
                    mark.Nm, _link, _sheet.UniqueId, mark.Rev, part, false, string.Empty, view.UniqueId, (int)mark.Style.Color));

                // Comments make the copy recognisable as markup to anyone reading the
                // model, which a tag cannot do.
                try { element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comments); }
                catch (Exception) { }

                // Recorded by element id, view and part, which is what Existing resolves on the
                // next sync.
                drawn.Add(new CopyRef(element.Id.Value, view.UniqueId, part));
            }

            Tally.Marks++;
            Tally.Elements += made.Count;
            Tally.Views.Add(view.UniqueId);

            return drawn;
        }

        /// <summary>
        /// Regions are read once per copier, so viewports that change on the sheet during its life
        /// are not seen.
        /// </summary>
        private List<ViewRegion> Regions() =>
            _regions ?? (_regions = ViewRegionReader.Read(_doc, _sheet));

        /// <summary>
        /// Styles are built once per view, keyed by UniqueId, and shared by every mark drawn into
        /// that view.
        /// </summary>
        private Styles StylesOf(View view)
        {
            Styles styles;
            if (!_styles.TryGetValue(view.UniqueId, out styles))
                _styles[view.UniqueId] = styles = new Styles(_doc, view);
            return styles;
        }

        private static Autodesk.Revit.DB.XYZ Xyz(global::RibbonLink.Core.Geometry.Vec3 v) =>
            new Autodesk.Revit.DB.XYZ(v.X, v.Y, v.Z);

        /// <summary>
        /// The sheet's own markup, through the same plan the writer draws from, so
        /// the tally counts what a view will actually receive.
        /// </summary>
        public static IReadOnlyList<PlannedPrim> SheetPrims(Core.Protocol.Mark mark) =>
            CloudPlanner.Arcs(mark, null).Prims;
    }
}
