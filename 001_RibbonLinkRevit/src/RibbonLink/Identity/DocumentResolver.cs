using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RibbonLink.Apply;
using RibbonLink.Core.Identity;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using RibbonLink.Storage;

namespace RibbonLink.Identity;

/// <summary>An open Revit project whose published identity is known.</summary>
internal class ModelTarget
{
    public ModelTarget(Document doc, ModelInfo info, LinkRecord record)
    {
        Doc = doc;
        Info = info;
        Record = record;
    }

    public Document Doc { get; }
    public ModelInfo Info { get; }
    public LinkRecord Record { get; }
}

/// <summary>A sheet inside a specific open document.</summary>
internal sealed class Target : ModelTarget
{
    public Target(Document doc, ViewSheet sheet, ModelInfo info, LinkRecord record)
        : base(doc, info, record)
    {
        Sheet = sheet;
    }

    public ViewSheet Sheet { get; }
}

/// <summary>
/// Finds the open document to work on for a publish or a pull. Saved answers for a
/// model's copy take part in the routing, and a copy with no answer may be asked about.
/// </summary>
internal static class DocumentResolver
{
    // Models already logged as carrying the sheet without a link record, so each is
    // logged once.
    private static readonly HashSet<string> Unlinked = [];

    // `ask` says when the question about a copy may be shown.
    public static Target? Find(
        Application app, string link, string sheetUid, out string reason,
        bool forWriting = true, AskAbout ask = AskAbout.Nothing)
    {
        var pairs = Candidates(app, link, sheetUid);
        // Routing may show the copy question, depending on `ask`.
        var route = Decide(pairs, ask);

        // A negative index means routing picked no single model; its reason is passed on.
        if (route.Index < 0)
        {
            reason = Unchosen(route, pairs.Count);
            return null;
        }

        var chosen = pairs[route.Index];

        // A model that cannot be written to is refused.
        if (forWriting)
        {
            // Refusal comes after routing, so a central or read-only pick is refused outright
            // rather than swapped for another candidate.
            var refusal = Refusal(chosen);
            if (refusal != null)
            {
                reason = refusal;
                return null;
            }
        }

        LogChoice(pairs, link, [chosen]);
        reason = string.Empty;
        return chosen;
    }

    /// <summary>
    /// Every open model that holds the sheet and may be written to, as the routing and
    /// the saved answers for copies decide.
    /// </summary>
    public static IReadOnlyList<Target> FindWriters(Application app, string link, string sheetUid, out string reason)
    {
        var pairs = Candidates(app, link, sheetUid);
        // Finding writers always asks about unanswered copies.
        var route = Decide(pairs, AskAbout.Always);

        var chosen = new List<Target>();
        string? why = null;

        foreach (var index in route.Write)
        {
            var pair = pairs[index];
            var refusal = Refusal(pair);

            if (refusal == null) chosen.Add(pair);
            else
            {
                // The first refusal becomes the reason; later ones are only logged.
                why ??= refusal;
                Log.Write("not writing to " + pair.Info.Title + ": " + refusal);
            }
        }

        if (chosen.Count == 0)
        {
            // When nothing is writable, a refusal outranks the routing's own reason.
            reason = why ?? Unchosen(route, pairs.Count);
            return chosen;
        }

        LogChoice(pairs, link, chosen);
        reason = string.Empty;
        return chosen;
    }

    /// <summary>The sheet in this document, when the document carries a record for it.</summary>
    /// <remarks>
    /// Only this document is looked at, not any other open copy.
    /// </remarks>
    public static Target? Within(Document doc, string sheetUid, out string reason)
    {
        var record = MarkStore.Record(doc);
        // A missing record and a missing sheet both report "no sheet".
        if (record == null || doc.GetElement(sheetUid) is not ViewSheet sheet)
        {
            reason = "no sheet";
            return null;
        }

        var target = new Target(doc, sheet, ModelReader.Read(doc), record);
        // The copy answer is checked before the refusal. Nothing is asked here, so an unanswered
        // copy reports that it is waiting.
        var skip = CopySkip(target.Info);
        if (skip == null)
            skip = Refusal(target);

        reason = skip ?? string.Empty;
        return skip == null && reason.Length == 0 ? target : null;
    }

    /// <returns>Why a copy is skipped, or null when the model is not a copy or the
    /// saved answer for it is yes.</returns>
    public static string? CopySkip(ModelInfo info)
    {
        // A model that is not a copy never consults the saved answers.
        if (!info.Copy) return null;

        var answer = UserSettings.Current.CopyAnswer(info.Home);
        if (answer == true) return null;
        // A null answer means the copy has not been answered yet.
        return answer == false
            ? "copy: not sending to this copy"
            : "copy: waiting for an answer in Revit";
    }

    /// <summary>
    /// The open document whose own link record names this link; no sheet is needed to
    /// pick it.
    /// </summary>
    public static ModelTarget? FindModel(Application app, string link, out string reason)
    {
        var matches = new List<ModelTarget>();

        foreach (var doc in ModelReader.OpenProjects(app))
        {
            var record = MarkStore.Record(doc);
            // Only a document's own record counts here, compared ignoring case. A document that
            // has the sheet but no record is never matched, unlike in Candidates.
            if (record == null || !string.Equals(record.Link, link, StringComparison.OrdinalIgnoreCase))
                continue;

            matches.Add(new ModelTarget(doc, ModelReader.Read(doc), record));
        }

        // Nothing is asked when only a model is looked for.
        var route = Decide(matches, AskAbout.Nothing);

        reason = string.Empty;

        if (route.Index < 0)
        {
            reason = Unchosen(route, matches.Count);
            return null;
        }

        LogChoice(matches, link, [matches[route.Index]]);
        return matches[route.Index];
    }

    private static List<Target> Candidates(Application app, string link, string sheetUid)
    {
        // These four lists run in step, one entry per open project, so a candidate's Index reads
        // the same document from each.
        var open = new List<Document>();
        var records = new List<LinkRecord?>();
        var sheets = new List<ViewSheet?>();
        var models = new List<OpenModel>();

        foreach (var doc in ModelReader.OpenProjects(app))
        {
            var record = MarkStore.Record(doc);
            var sheet = doc.GetElement(sheetUid) as ViewSheet;

            open.Add(doc);
            records.Add(record);
            sheets.Add(sheet);

            // A model that carries the sheet but has no link record yet is matched by
            // its project number instead.
            models.Add(new OpenModel(
                record?.Link,
                sheet != null,
                record == null && sheet != null ? ModelReader.Read(doc).ProjectNumber : null));
        }

        // Every open model that carries the link or the sheet becomes a candidate.
        var pairs = new List<Target>();
        foreach (var candidate in LinkCandidates.Pick(models, link))
        {
            var doc = open[candidate.Index];
            var info = ModelReader.Read(doc);

            if (candidate.Match == LinkMatch.Link)
            {
                // A link match uses the document's own record as it stands.
                pairs.Add(new Target(doc, sheets[candidate.Index]!, info, records[candidate.Index]!));
                continue;
            }

            // The key joins document and link, so each pair is logged once per session.
            if (Unlinked.Add(MarkStore.KeyOf(doc) + "\x01" + link))
                Log.Write(info.Title + " has no Red Ribbon link yet (it comes with a sync with central): "
                    + "Red Ribbon's link " + link + " is written there by sheet, project "
                    + models[candidate.Index].ProjectNumber + ", with no link record made");

            // The record here is built in memory, with the model's home and an empty publish log;
            // nothing is written to the document.
            pairs.Add(new Target(doc, sheets[candidate.Index]!, info,
                new LinkRecord(link, info.Home, new PublishLog())));
        }
        return pairs;
    }

    /// <summary>Why publishing to this document is not possible, or null when it is.</summary>
    private static string? Refusal(Target target)
    {
        // A central model is refused before read-only is checked, so it reports "central model"
        // even when it is also read-only.
        if (target.Info.Kind == ModelKind.Central) return "central model";
        if (target.Doc.IsReadOnly) return "read-only";
        return null;
    }

    private static bool? Answer(string home) => UserSettings.Current.CopyAnswer(home);

    /// <summary>
    /// Routes the candidates; when asking is allowed and there are copies to ask about,
    /// asks, and routes again once an answer was saved.
    /// </summary>
    private static Route Decide<T>(IReadOnlyList<T> candidates, AskAbout ask)
        where T : ModelTarget
    {
        var infos = new List<ModelInfo>();
        foreach (var candidate in candidates) infos.Add(candidate.Info);

        var route = Routing.Pick(infos, Answer);

        // && binds tighter than ||, so IfNothingElseTakesIt asks only when routing found no model
        // to write to.
        if ((ask == AskAbout.Always || ask == AskAbout.IfNothingElseTakesIt && route.Write.Count == 0) &&
            route.Ask.Count > 0)
        {
            var asking = new List<ModelTarget>();
            foreach (var index in route.Ask) asking.Add(candidates[index]);

            // The question is told whether any candidate is the original, not a copy.
            bool original = infos.Exists(info => !info.Copy);

            // Routing runs again only when an answer was saved; otherwise the first route stands.
            if (CopyQuestion.Ask(asking, original))
                route = Routing.Pick(infos, Answer);
        }

        return route;
    }

    private static string Unchosen(Route route, int candidates)
    {
        var reason = route.Reason ?? "no sheet";

        // "no sheet" is the ordinary miss and is not logged.
        if (reason != "no sheet")
            Log.Write("not writing to " + candidates + " matching model(s): " + reason);

        return reason;
    }

    /// <summary>Logged only when the choice actually had something to choose between.</summary>
    private static void LogChoice<T>(IReadOnlyList<T> candidates, string link, IReadOnlyList<T> chosen)
        where T : ModelTarget
    {
        // One candidate is not a choice, so there is nothing to explain.
        if (candidates.Count < 2) return;

        var titles = new List<string>();
        foreach (var pair in chosen) titles.Add(pair.Info.Title + " (" + pair.Info.Home + ")");

        Log.Write(candidates.Count + " open models carry link " + link + "; using " + string.Join(", ", titles));
    }
}
