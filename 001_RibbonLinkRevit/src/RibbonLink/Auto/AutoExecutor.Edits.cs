using System.Globalization;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RibbonLink.Apply;
using RibbonLink.Core.Auto;
using RibbonLink.Core.Clouds;
using RibbonLink.Core.Geometry;
using RibbonLink.Identity;
using RibbonLink.Publishing;
using RibbonLink.Storage;

namespace RibbonLink.Auto;

/// <summary>
/// The steps that do what a user does in Revit: draw, move, delete, undo, edit a view, save and sync, open a cloud
/// model, and choose the settings. The edits go through the Revit API in transactions named as Revit names the
/// user's own, so the add-in's watchers see them as they see a user's.
/// </summary>
internal sealed partial class AutoExecutor
{
    /// <summary>How long a drawn markup is left to the change watcher when nothing is to tag it.</summary>
    private const long UntaggedMs = 1000;

    private int _drawn;

    private static XYZ Xyz(Pt p) => new(p.U, p.V, 0);

    private StepResult SendDrawn(bool send)
    {
        UserSettings.Current.SendDrawn = send;
        UserSettings.Save();
        _fields = new JObject { ["sendDrawn"] = send };
        return StepResult.Done;
    }

    /// <summary>Clouds as detail arcs, or as revision clouds on a revision that takes them, made when there is none.</summary>
    private StepResult CloudStyle(bool revisionClouds)
    {
        var doc = Doc;
        var home = ModelReader.Read(doc).Home;
        var style = new CloudStyleModel(Revisions.Read(doc), UserSettings.Current.CloudRevisionOf(home)) { UseRevisionClouds = revisionClouds };
        var created = revisionClouds && !style.UseRevisionClouds;
        if (created)
        {
            using (var t = new Transaction(doc, "Sheet Issues/Revisions"))
            {
                t.Start();
                Revision.Create(doc);
                t.Commit();
            }
            style = new CloudStyleModel(Revisions.Read(doc), null) { UseRevisionClouds = true };
        }
        UserSettings.Current.SetCloudRevision(home, style.Result);
        UserSettings.Save();
        _fields = AutoResults.Cloud(revisionClouds, style.Result, style.Result == null ? null : style.Selected?.Sequence,
            style.Result == null ? null : style.Selected?.Description, created);
        return StepResult.Done;
    }

    /// <summary>
    /// A revision cloud or a text note drawn on the first of the run's sheets, each at its own place; over once the
    /// change watcher has tagged it as a new markup (or, with Send Drawn Markups off, has left it alone).
    /// </summary>
    private StepResult Draw(bool cloud)
    {
        var doc = Doc;
        var sheet = Sheets().FirstOrDefault() ?? throw new InvalidOperationException("the model has no sheet");
        var o = sheet.Outline;
        var outline = new Rect(o.Min.U, o.Min.V, o.Max.U, o.Max.V);
        var send = UserSettings.Current.SendDrawn;
        var index = _drawn++;
        Element drawn;
        string? revision = null, text = null;
        Pt at;
        using (var t = new Transaction(doc, cloud ? "Revision Cloud" : "Text Note"))
        {
            t.Start();
            if (cloud)
            {
                var corners = AutoPlaces.Cloud(outline, index);
                var chosen = Revisions.Find(doc, UserSettings.Current.CloudRevisionOf(ModelReader.Read(doc).Home) ?? string.Empty);
                var on = chosen is { Issued: false } ? chosen
                    : Revision.GetAllRevisionIds(doc).Select(doc.GetElement).OfType<Revision>().LastOrDefault(r => !r.Issued)
                      ?? Revision.Create(doc);
                drawn = RevisionCloud.Create(doc, sheet, on.Id,
                    corners.Select((p, i) => (Curve)Line.CreateBound(Xyz(p), Xyz(corners[(i + 1) % corners.Count]))).ToList());
                revision = on.UniqueId;
                at = corners[0];
            }
            else
            {
                at = AutoPlaces.Text(outline, index);
                text = AutoPlaces.TextOf(index, send);
                drawn = TextNote.Create(doc, sheet.Id, Xyz(at), text, new TextNoteOptions(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)));
            }
            t.Commit();
        }
        var id = drawn.Id;
        var uid = drawn.UniqueId;
        return Wait((elapsed, timedOut) =>
        {
            var nm = doc.GetElement(id) is { } e ? ElementTag.Read(e)?.Nm : null;
            if (nm == null && !timedOut && (send || elapsed < UntaggedMs)) return StepResult.Pending;
            _fields = AutoResults.Drawn(cloud ? "cloud" : "text", sheet.SheetNumber, sheet.UniqueId, id.Value, uid, send, nm, text, revision, at);
            return Check(AutoChecks.Drawn(send, nm));
        });
    }

    private StepResult MoveOne(double feet)
    {
        var (sheet, mark) = One();
        var doc = Doc;
        var ids = MarkupFinder.ElementsOf(doc, mark);
        using (var t = new Transaction(doc, "Move"))
        {
            t.Start();
            ElementTransformUtils.MoveElements(doc, ids, new XYZ(feet, 0, 0));
            t.Commit();
        }
        Write("moved.txt", mark.Nm + "\t" + sheet.SheetNumber + "\t" + feet.ToString(CultureInfo.InvariantCulture) + "\n");
        _fields = new JObject { ["nm"] = mark.Nm, ["sheet"] = sheet.SheetNumber, ["sheetUid"] = sheet.UniqueId, ["elements"] = ids.Count, ["feet"] = feet };
        return StepResult.Done;
    }

    /// <summary>The first markup's elements deleted; over once the change watcher has let the markup go.</summary>
    private StepResult DeleteOne()
    {
        var (sheet, mark) = One();
        var doc = Doc;
        var ids = MarkupFinder.ElementsOf(doc, mark);
        using (var t = new Transaction(doc, "Delete"))
        {
            t.Start();
            doc.Delete(ids);
            t.Commit();
        }
        return Wait((_, timedOut) =>
        {
            var settled = MarkStore.Peek(doc)?.Marks.Table(sheet.UniqueId)?.TryGet(mark.Nm, out var held) != true;
            if (!settled && !timedOut) return StepResult.Pending;
            _fields = AutoResults.Deleted(mark.Nm, sheet.SheetNumber, sheet.UniqueId, ids.Count, settled, Host.Client?.IsConnected == true);
            return settled ? StepResult.Done : StepResult.Failed("the add-in still holds " + mark.Nm + " as a markup of " + sheet.SheetNumber);
        });
    }

    private StepResult Undo()
    {
        var doc = Doc;
        List<string> Nms() => Sheets().SelectMany(s => Marks(doc, s)).Select(m => m.Nm).ToList();
        var before = Nms();
        var undone = new List<string>();
        var operation = string.Empty;
        EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> seen = (_, e) =>
        {
            undone.AddRange(e.GetTransactionNames());
            operation = e.Operation.ToString();
        };
        App.Application.DocumentChanged += seen;
        bool did;
        try { did = doc.Undo(); }
        finally { App.Application.DocumentChanged -= seen; }
        if (!did) return StepResult.Failed("there is nothing to undo");
        var after = Nms();
        var (gone, back) = AutoChecks.Diff(before, after);
        _fields = AutoResults.Undo(undone, operation, before.Count, after.Count, gone, back);
        return StepResult.Done;
    }

    /// <summary>A detail line drawn in the first view placed on the run's sheets, as a user edits a view.</summary>
    private StepResult EditView()
    {
        var doc = Doc;
        foreach (var sheet in Sheets())
            foreach (var viewport in sheet.GetAllViewports().Select(doc.GetElement).OfType<Viewport>())
            {
                if (doc.GetElement(viewport.ViewId) is not View view || view.ViewType == ViewType.ThreeD) continue;
                DetailCurve line;
                using (var t = new Transaction(doc, "Detail Line"))
                {
                    t.Start();
                    line = doc.Create.NewDetailCurve(view, Line.CreateBound(view.Origin, view.Origin + view.RightDirection));
                    t.Commit();
                }
                _fields = AutoResults.Edit(sheet.SheetNumber, sheet.UniqueId, view.Name, view.ViewType.ToString(), "detail line",
                    line.Id.Value, doc.IsModified);
                return StepResult.Done;
            }
        return StepResult.Failed("no view is placed on the run's sheets");
    }

    private StepResult Save()
    {
        var doc = Doc;
        var before = doc.IsModified;
        doc.Save();
        _fields = AutoResults.Saved(doc.PathName, before, doc.IsModified);
        return StepResult.Done;
    }

    private static string? Central(Document doc) =>
        doc.GetWorksharingCentralModelPath() is { } path ? ModelPathUtils.ConvertModelPathToUserVisiblePath(path) : null;

    private StepResult Sync()
    {
        var doc = Doc;
        if (!doc.IsWorkshared)
        {
            _fields = AutoResults.Synced(false, null, "the model is not workshared");
            return StepResult.Done;
        }
        doc.SynchronizeWithCentral(new TransactWithCentralOptions(), new SynchronizeWithCentralOptions { Comment = "Red Ribbon scripted run" });
        _fields = AutoResults.Synced(true, Central(doc), null);
        return StepResult.Done;
    }

    /// <summary>Worksharing turned on as Collaborate turns it on, with Revit's own workset names.</summary>
    private static void Collaborate(Document doc) => doc.EnableWorksharing("Shared Levels and Grids", "Workset1");

    /// <summary>What the model's worksharing lets the add-in do; a model not yet workshared is made so first.</summary>
    private StepResult Worksharing()
    {
        var doc = Doc;
        var workshared = doc.IsWorkshared;
        if (!workshared) Collaborate(doc);
        var info = ModelReader.Read(doc);
        _fields = AutoResults.Worksharing(doc.IsWorkshared, info.Kind.ToString(), info.Home, Central(doc), Publisher.CannotLink(doc, info),
            Apply.Worksharing.StorageBlocker(doc), workshared ? "already workshared" : null);
        return StepResult.Done;
    }

    private StepResult CloudModel(string[] arg)
    {
        var expected = "cloud:" + arg[1] + "/" + arg[2];
        Document? doc = null;
        string? failure = null;
        try
        {
            doc = App.OpenAndActivateDocument(ModelPathUtils.ConvertCloudGUIDsToCloudPath(arg[0], Guid.Parse(arg[1]), Guid.Parse(arg[2])),
                new OpenOptions(), false).Document;
        }
        catch (Exception e)
        {
            failure = e.Message;
        }
        var info = doc == null ? null : ModelReader.Read(doc);
        _fields = AutoResults.CloudModel(doc != null, doc?.IsModelInCloud == true, info?.Kind.ToString(), info?.Home, expected,
            doc?.Title, doc?.IsWorkshared == true, failure);
        return failure != null ? StepResult.Failed(failure)
            : info!.Home == expected ? StepResult.Done : StepResult.Failed("the model opened is " + info.Home + ", not " + expected);
    }
}
