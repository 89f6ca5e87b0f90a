using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RibbonLink.Core.Clouds;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Views;
using RibbonLink.Identity;
using RibbonLink.Storage;
using RibbonLink.Views;

namespace RibbonLink.Apply
{
    /// <summary>
    /// Draws and deletes markup. Everything it needs lives in MarkStore, and
    /// every mutation keeps the cached table in step.
    /// </summary>
    internal sealed partial class MarkApplier
    {
        private readonly Target _target;
        private Styles? _styles;
        private PrimBuilder? _builder;

        // The cloud's revision, read off the settings once per applier rather than
        // once per mark.
        private bool _revisionRead;
        private string? _chosenRevision;
        private Revision? _cloudRevision;
        private ViewCopier? _copier;
        private SheetMark? _drawn;

        public MarkApplier(Target target) => _target = target;

        private Document Doc => _target.Doc;
        private string SheetUid => _target.Sheet.UniqueId;

        /// <summary>
        /// Draw or update each mark, all of them in one transaction. Each mark runs
        /// inside a sub-transaction of its own, so one refusal cannot sink the
        /// others.
        /// </summary>
        public ApplyOutcome Upsert(IReadOnlyList<Mark> marks)
        {
            var all = new List<string>();
            foreach (var m in marks) all.Add(m.Nm);

            var outcome = Transact(all, outcome =>
            {
                // Built per transaction: an earlier call may have created a style
                // a later one names.
                _styles = new Styles(Doc, _target.Sheet);
                _builder = new PrimBuilder(Doc, _target.Sheet, _styles);

                var copier = _copier = Copier();
                foreach (var mark in marks)
                {
                    _drawn = null;
                    string? fail = Guarded(mark.Nm, () => ApplyOne(mark));
                    if (fail == null)
                    {
                        outcome.Ok.Add(mark.Nm);
                        if (_drawn != null) copier.Sync(mark.Nm, _drawn);
                    }
                    else outcome.Failed.Add(new Failure(mark.Nm, fail));
                }
                // Outside the per-mark sub-transactions: a failed copy must not roll
                // back the markup it was copied from.
                LogCopies();
            });
            RefreshOverlay();
            return outcome;
        }

        /// <summary>
        /// Remove each mark's annotation.
        /// </summary>
        public ApplyOutcome Delete(IReadOnlyList<string> nms)
        {
            var outcome = Transact(nms, outcome =>
            {
                var copier = _copier = Copier();
                foreach (var nm in nms)
                {
                    string? fail = Guarded(nm, () =>
                    {
                        MarkupFinder.Delete(Doc, MarkupFinder.ElementsOf(Doc, Entry(nm)));
                        Cache.Remove(SheetUid, nm);
                        return null;
                    });
                    if (fail == null)
                    {
                        outcome.Ok.Add(nm);
                        // The copies go too, or they would outlive the markup they
                        // are copies of.
                        copier.Sync(nm, null);
                    }
                    else outcome.Failed.Add(new Failure(nm, fail));
                }
                LogCopies();
            });
            RefreshOverlay();
            return outcome;
        }

        /// <summary>The copier for the Views sheets this document's settings name.</summary>
        private ViewCopier Copier() => new ViewCopier(
            Doc, _target.Sheet, _target.Record.Link,
            UserSettings.Current.ViewsOf(_target.Info.Home));

        /// <summary>What the copies did, to the shared log.</summary>
        private void LogCopies()
        {
            if (_copier?.Tally.Any == true)
                Log.Write($"sheet {_target.Sheet.SheetNumber}: {_copier.Tally}");
        }

        /// <summary>
        /// Repaint the overlay. The add-in's part marks its 3D overlay for
        /// rebuilding; the DA app has no overlay, so the call goes.
        /// </summary>
        partial void RefreshOverlay();

        // --- state, kept where it is shared ---------------------------------

        private MarkCache Cache => MarkStore.State(Doc).Marks;

        private MarkEntry? Entry(string nm)
        {
            var table = MarkStore.Table(Doc, _target.Sheet);
            return table.TryGet(nm, out var e) ? e : null;
        }

        // --- the transaction machine ----------------------------------------

        /// <summary>
        /// One transaction for the whole call. If anything worked it commits;
        /// if nothing did it rolls back. A start or commit that fails, or a throw,
        /// fails <paramref name="all"/> wholesale.
        ///
        /// The sheet's cached table is invalidated whenever the work is rolled
        /// back, so the next read is taken from the model.
        /// </summary>
        private ApplyOutcome Transact(IReadOnlyList<string> all, System.Action<ApplyOutcome> work)
        {
            var outcome = new ApplyOutcome();

            // Checked before anything is read, let alone written.
            string? block = Worksharing.Blocker(Doc, _target.Sheet);
            if (block != null) return outcome.FailRest(all, block);

            // Scan first, and stop here rather than go on to deletes that would
            // come back empty.
            try { MarkStore.Table(Doc, _target.Sheet); }
            catch (System.Exception e)
            {
                Log.Write($"scanning sheet {_target.Sheet.SheetNumber} failed: {e}");
                return outcome.FailRest(all, $"api: {e.Message}");
            }

            using (var t = new Transaction(Doc, "Ribbon markups"))
            {
                try
                {
                    if (t.Start() != TransactionStatus.Started)
                        return outcome.FailRest(all, "api: could not start a transaction");
                    WarningSwallower.Install(t);

                    work(outcome);

                    if (outcome.Ok.Count == 0)
                    {   // Nothing to keep.
                        t.RollBack();
                        MarkStore.InvalidateSheet(Doc, SheetUid);
                        return outcome;
                    }

                    if (t.Commit() != TransactionStatus.Committed)
                    {   // The cache was updated for work that is now gone.
                        MarkStore.InvalidateSheet(Doc, SheetUid);
                        return outcome.FailRest(all, "api: Revit rolled the changes back");
                    }
                    return outcome;
                }
                catch (System.Exception e)
                {
                    Log.Write($"batch failed: {e}");
                    if (t.HasStarted()) t.RollBack();
                    // Clear what the sub-transactions that did commit added or
                    // removed from the cache.
                    MarkStore.InvalidateSheet(Doc, SheetUid);
                    return outcome.FailRest(all, $"api: {e.Message}");
                }
            }
        }

        // --- one mark, inside a sub-transaction -----------------------------

        /// <summary>
        /// One mark, inside a sub-transaction of its own - so a mark that fails can
        /// be rolled back alone, without losing the others' work. On failure the
        /// mark's cache entry is put back to what it was before.
        /// </summary>
        private string? Guarded(string nm, System.Func<string?> work)
        {
            MarkStore.Table(Doc, _target.Sheet).TryGet(nm, out var prior);

            string? fail;
            using var sub = new SubTransaction(Doc);
            sub.Start();
            try
            {
                fail = work();
                if (fail == null) sub.Commit(); else sub.RollBack();
            }
            catch (System.Exception e)
            {
                // The full detail goes to the log; the outcome carries the message.
                Log.Write($"markup failed: {e}");
                // A second throw from the roll-back must not replace the real error.
                try { sub.RollBack(); } catch (System.Exception) { }
                fail = $"api: {e.Message}";
            }

            if (fail != null)
            {
                if (prior == null) Cache.Remove(SheetUid, nm);
                else Cache.Set(prior);
            }
            return fail;
        }

        /// <summary>
        /// Draw or update one mark. Runs inside <see cref="Guarded"/>'s
        /// sub-transaction.
        /// </summary>
        private string? ApplyOne(Mark mark)
        {
            var prior = Entry(mark.Nm);
            var existing = MarkupFinder.ElementsOf(Doc, prior);

            if (prior != null && RvtMarks.PlanUpsert(mark.Nm, existing.Count > 0)
                == UpsertPlan.MetaOnly)
                return UpdateReview(prior, mark);

            MarkupFinder.Delete(Doc, existing);

            var created = new List<(int Part, Element E)>();
            // part → the image type it instanced, so ViewCopier can rebuild image
            // parts from these ids.
            var imageTypes = new Dictionary<int, ElementId>();
            string? firstFail = null;
            int skipped = 0;

            CloudPlan plan = PlanCloud(mark);

            // When Revit refuses the revision cloud, draw arcs instead.
            if (plan.UsesRevisionCloud)
            {
                try
                {
                    created.Add((0, _builder!.BuildRevisionCloud(
                        plan.Polygon!, _cloudRevision!.Id, mark.Style)));
                }
                catch (System.Exception e)
                {
                    plan = CloudPlanner.Arcs(mark,
                        $"Revit refused the revision cloud ({e.Message})");
                }
            }
            if (plan.Why != null)
                Log.Write($"{mark.Nm}: cloud drawn as detail-line arcs, {plan.Why}");

            foreach (var part in plan.Prims)
            {
                int i = part.Part;
                var p = part.Prim;

                // Refuse the degenerate here, where it is attributable.
                string? geomErr = PrimCheck.Problem(p, 1000d);
                if (geomErr != null)
                { skipped++; firstFail ??= geomErr; continue; }

                try
                {
                    foreach (var e in _builder!.Build(p, mark))
                    {
                        created.Add((i, e));
                        if (e is ImageInstance img) imageTypes[i - (plan.UsesRevisionCloud ? 1 : 0)] = img.GetTypeId();
                    }
                }
                catch (System.Exception e)
                {
                    skipped++;
                    firstFail ??= $"api: {e.Message}";
                    Log.Write($"{mark.Nm} part {i} ({p.GetType().Name}) refused: {e.Message}");
                    // Carry on with the rest: a single refused prim must not sink
                    // the mark.
                }
            }

            // Element types are not drawn elements.
            created.RemoveAll(c => c.E is ElementType);
            if (created.Count == 0) return firstFail ?? "nothing to draw";
            if (skipped > 0)
                Log.Write($"{mark.Nm}: drew {created.Count} elements, skipped {skipped} primitives ({firstFail})");

            Tag(mark, created);
            _drawn = new SheetMark(mark, ViewCopier.SheetPrims(mark), imageTypes);
            return null;
        }

        /// <summary>
        /// What drawing this mark's cloud will take, read off the settings.
        /// The settings are read once per applier.
        /// </summary>
        private CloudPlan PlanCloud(Mark mark)
        {
            if (mark.Cloud == null) return CloudPlanner.Arcs(mark);

            if (!_revisionRead)
            {
                _revisionRead = true;
                _chosenRevision = UserSettings.Current.CloudRevisionOf(_target.Info.Home);
                _cloudRevision = string.IsNullOrWhiteSpace(_chosenRevision)
                    ? null : Revisions.Find(Doc, _chosenRevision);
            }

            return CloudPlanner.Plan(mark, _chosenRevision,
                _cloudRevision == null ? null
                : new RevisionFacts(_cloudRevision.UniqueId, _cloudRevision.Issued));
        }

        // --- review-aware updates -------------------------------------------

        /// <summary>
        /// Revise a review mark in place: the mark's meta is reviewed against the
        /// new mark and written onto its existing elements through
        /// <see cref="TagWriter.WriteMeta"/>. Nothing is drawn.
        /// </summary>
        private string? UpdateReview(MarkEntry entry, Mark mark)
        {
            var prior = entry.Meta ?? MarkMeta.From(mark, anchor: null, text: null);
            var content = prior.Reviewed(mark);

            var written = TagWriter.WriteMeta(
                Doc, entry, content, mark.Rev, entry.Edited);
            if (written.Count == 0)
                return "nothing to update";

            Cache.Set(new MarkEntry(mark.Nm, entry.Link, SheetUid, mark.Rev,
                entry.Edited, content, written));
            return null;
        }

        // --- tag ---------------------------------------------------------------

        /// <summary>
        /// Tag every created element with the mark's identity, so none of them is
        /// untagged markup nothing can find again. The first element also carries
        /// the mark's meta.
        /// </summary>
        private void Tag(Mark mark, List<(int Part, Element E)> created)
        {
            var sheet = _target.Sheet;
            var anchor = Anchors.Of(created[0].E, sheet);

            // The first text note's text, for the meta.
            string? note = null;
            foreach (var (_, e) in created)
                if (e is TextNote t) { note = t.Text; break; }

            var meta = MarkMeta.From(mark, anchor, note);

            var json = meta.ToJson();
            var body = "Red Ribbon markup: " + mark.Subject
                + (mark.Author.Length > 0 ? $" ({mark.Author})" : "");

            var ids = new List<long>(created.Count);
            for (int i = 0; i < created.Count; i++)
            {
                ElementTag.Write(created[i].E,
                    new TagData(mark.Nm, _target.Record.Link, SheetUid,
                        mark.Rev, created[i].Part, false,
                        i == 0 ? json : "", "", 0));
                try
                {
                    // Comments carries the note, so Revit shows it in its own UI.
                    created[i].E.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
                        ?.Set(body);
                }
                catch (System.Exception) { }
                ids.Add(created[i].E.Id.Value);
            }

            Cache.Set(new MarkEntry(mark.Nm, _target.Record.Link, SheetUid,
                mark.Rev, false, meta, ids));
        }
    }
}
