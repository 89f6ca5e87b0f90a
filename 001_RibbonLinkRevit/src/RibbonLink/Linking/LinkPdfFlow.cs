using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using RibbonLink.Apply;
using RibbonLink.Core.Batch;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Storage;
using RibbonLink.Identity;
using RibbonLink.Publishing;
using RibbonLink.Pulling;
using RibbonLink.Storage;

namespace RibbonLink.Linking;

/// <summary>
/// Picks a PDF, reads its pages, makes the table to confirm, and - once it is
/// confirmed - places the links and writes the record that keeps them.
/// </summary>
internal static class LinkPdfFlow
{
    /// <summary>
    /// The batch run may take up to 120000 ms, two minutes.
    /// </summary>
    private const int ExportTimeoutMs = 120000;

    public static void Run(UIApplication uiapp, string? pdf)
    {
        var model = Prepare(uiapp, out var problem);
        if (model == null)
        {
            TaskDialog.Show(Commands.Title, problem);
            return;
        }

        // A given PDF skips the picker; cancelling the picker ends the flow with no message.
        if (pdf == null && (pdf = PickPdf()) == null) return;

        var chosen = pdf;
        var outcome = Link(uiapp, model, chosen,
            table => new LinkPdfDialog(table, chosen, uiapp.MainWindowHandle).ShowDialog() == true);

        // Empty text means the flow stopped with nothing to say, such as a rejected table or no
        // placements.
        if (outcome.Text.Length > 0)
            TaskDialog.Show(Commands.Title, outcome.Text);
    }

    // The file dialog is WPF's, kept in a method of its own so the flow before it runs without WPF loaded.
    private static string? PickPdf()
    {
        var dialog = new OpenFileDialog
        {
            Title = L.T("Link a PDF to this model's sheets"),
            Filter = L.T("PDF files (*.pdf)") + "|*.pdf",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true) return null;
        return dialog.FileName;
    }

    /// <summary>
    /// For a caller that is not a dialog: a script that knows where the PDF is and what
    /// it means drives the same link and the same record the button makes, with
    /// <paramref name="choose"/> standing in only for the confirmation a person makes
    /// by hand. The returned outcome carries the table, so the caller can check it.
    /// </summary>
    public static LinkPdfOutcome Run(
        UIApplication uiapp, string pdf, Func<LinkTable, bool> choose)
    {
        var model = Prepare(uiapp, out var problem);
        return model == null
            ? new LinkPdfOutcome(problem)
            : Link(uiapp, model, pdf, choose);
    }

    // The model and the install must both be there before a page is read: there is
    // nothing to read pages with, and a model nothing can track yet has no link left
    // even if the PDF is placed.
    private sealed class Model(Document doc, ModelInfo info, LinkRecord? existing, RibbonInstall install)
    {
        public Document Doc { get; } = doc;
        public ModelInfo Info { get; } = info;
        public LinkRecord? Existing { get; } = existing;
        public RibbonInstall Install { get; } = install;
    }

    /// <returns>null, with why in <paramref name="problem"/>.</returns>
    private static Model? Prepare(UIApplication uiapp, out string problem)
    {
        problem = string.Empty;

        // ActiveUIDocument is null when no document is open.
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc == null || !ModelReader.IsProject(doc))
        {
            problem = L.T("Open a project first.");
            return null;
        }

        var install = RibbonProcess.Find(out problem);
        if (install == null) return null;

        var info = ModelReader.Read(doc);
        LinkRecord? existing;
        try { existing = MarkStore.Record(doc); }
        catch (Exception ex)
        {
            problem = L.F("The model's Red Ribbon link could not be read: {problem}", ("problem", ex.Message));
            return null;
        }

        // A model already linked goes on even when linking is blocked. Remember checks again, so
        // only its publish record may fail to be written.
        var block = Publisher.CannotLink(doc, info);
        if (existing == null && block != null)
        {
            problem = block;
            return null;
        }

        return new Model(doc, info, existing, install);
    }

    private static LinkPdfOutcome Link(
        UIApplication uiapp, Model model, string pdf, Func<LinkTable, bool> choose)
    {
        // The file can be gone between picking it and reading it.
        if (!File.Exists(pdf))
            return new LinkPdfOutcome(L.F("{file} is not there any more.", ("file", pdf)));

        var doc = model.Doc;

        // Each run gets its own temp folder, which the finally deletes whatever the outcome.
        var temp = Path.Combine(
            PublishFiles.DefaultFolder(Path.GetTempPath()), "link", Guid.NewGuid().ToString("N"));

        LinkTable? table = null;
        try
        {
            Directory.CreateDirectory(temp);

            var pages = PagesReader.Read(model.Install, pdf, temp, out var why);
            if (pages == null)
                return new LinkPdfOutcome(
                    L.F("The pages of {file} could not be read: {problem}",
                        ("file", Path.GetFileName(pdf)),
                        ("problem", why)));

            var sheets = Queries.SheetsOf(doc);
            if (sheets.Count == 0)
                return new LinkPdfOutcome(L.T("This model has no sheets to link pages to."));

            // A model with no record yet starts from an empty link and no earlier publishes.
            table = LinkTable.Create(
                pages, model.Existing?.Link ?? string.Empty, sheets, model.Existing?.Log.Records);

            // A rejected table stops here with no words, and the caller still gets the table.
            if (!choose(table)) return new LinkPdfOutcome(string.Empty, table);

            var placements = table.Placements();
            if (placements.Count == 0) return new LinkPdfOutcome(string.Empty, table);

            return Link(uiapp, doc, model.Info, model.Install, pdf, temp, pages, placements, table);
        }
        catch (Exception ex)
        {
            // The log takes the whole exception; the person is shown only its message.
            Log.Write("Link PDF failed: " + ex);
            return new LinkPdfOutcome(
                L.F("Link PDF failed:\n{error}", ("error", ex.Message)), table);
        }
        finally
        {
            // Failing to clean up is ignored, so it cannot replace the outcome.
            try { Directory.Delete(temp, true); } catch (Exception) { }
        }
    }

    // The batch links the PDF to each sheet named in the manifest; the record made here
    // is what lets the watcher place it again after the PDF is revised.
    private static LinkPdfOutcome Link(
        UIApplication uiapp, Document doc, ModelInfo info, RibbonInstall install,
        string pdf, string temp, PdfPages pages,
        IReadOnlyList<LinkPlacement> placements, LinkTable table)
    {
        // The link record must exist before the manifest is built, since the manifest carries its
        // link; a failure throws and is reported by the caller's catch.
        var existing = EnsureLink(doc, info);

        var chosen = new List<ViewSheet>();
        // Each sheet is exported once, even when several pages go to it; a sheet no longer in the
        // model is dropped.
        foreach (var uid in placements.Select(p => p.Sheet.Uid).Distinct())
            if (doc.GetElement(uid) is ViewSheet sheet) chosen.Add(sheet);

        var inputs = SheetExporter.Describe(doc, chosen)
            .ToDictionary(s => s.Uid, StringComparer.Ordinal);

        var manifest = LinkManifest.Build(
            info.Home, existing.Link, pdf, placements, inputs, info.Title);

        var manifestPath = Path.Combine(temp, Path.GetFileNameWithoutExtension(pdf) + ".link.json");
        // UTF-8 is written without a byte order mark.
        File.WriteAllText(manifestPath, PublishFiles.Manifest(manifest), new System.Text.UTF8Encoding(false));

        var run = RibbonProcess.Run(
            install, RibbonBatch.Link(pdf, manifestPath), ExportTimeoutMs);

        // A run problem means the batch result is not read; otherwise the report and the exit code
        // decide.
        if (!(run.Problem == null
                ? BatchReport.Parse(run.Stdout).Worked(run.ExitCode, out var why)
                : Fail(run.Problem, out why)))
        {
            // The table goes back with the outcome, so the caller still has it.
            return new LinkPdfOutcome(
                L.F("Red Ribbon could not write the links into {file}:\n{problem}\n\nIf the file is open in another program, close it there and try again.",
                    ("file", Path.GetFileName(pdf)),
                    ("problem", why)),
                table);
        }

        // The count is of placements, not of distinct sheets.
        var done = L.NF(
            "{n} page of {file} linked to sheets.", "{n} pages of {file} linked to sheets.",
            placements.Count, ("file", Path.GetFileName(pdf)));

        // The record is written only after the batch worked; failing to write it does not undo the
        // links already in the PDF.
        var failure = Remember(doc, info, pdf, existing.Link, pages, placements);
        if (failure != null)
            done += "\n\n" + L.F(
                "The model's publish record was not updated, so the file link will not watch this PDF by itself: {problem}",
                ("problem", Core.Pane.FailureWords.Show(failure)));
        else
            // The links are in place, so the sources are pulled again.
            PullService.Request(MarkStore.KeyOf(doc), PullReason.Sources);

        // The models are refreshed whether or not the record was written.
        Host.RefreshModels(uiapp.Application);

        return new LinkPdfOutcome(
            done, table, placements.Count, recorded: failure == null);
    }

    /// <summary>
    /// Lets both branches of the check above set `why`.
    /// </summary>
    private static bool Fail(string problem, out string why)
    {
        why = problem;
        return false;
    }

    // Writes the model's link record unless one is already there. On failure the change
    // is rolled back and the remembered record is forgotten.
    private static LinkRecord EnsureLink(Document doc, ModelInfo info)
    {
        var existing = MarkStore.Record(doc);
        if (existing != null) return existing;

        using var transaction = new Transaction(doc, Names.PublishTransaction);
        try
        {
            transaction.Start();
            var record = LinkStorage.EnsureLink(doc, info.Home);
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(L.T("Revit rolled the change back"));

            return record!;
        }
        catch (Exception ex)
        {
            if (transaction.HasStarted()) transaction.RollBack();
            MarkStore.ForgetRecord(doc);
            throw new InvalidOperationException(
                L.F("The model could not be linked to Red Ribbon: {problem}", ("problem", ex.Message)));
        }
    }

    // Returns null when the record was written. The reason is carried to the caller
    // rather than only to the log, because the flow's words are what carry it.
    private static string? Remember(
        Document doc, ModelInfo info, string pdf, string link,
        PdfPages pages, IReadOnlyList<LinkPlacement> placements)
    {
        // Linking is checked again here, since Prepare let an already linked model through; the
        // reason goes back as the failure.
        var reason = Publisher.CannotLink(doc, info);
        if (reason != null) return reason;

        // Earlier publishes are passed to the new record; with no record there are none.
        var existed = MarkStore.Record(doc)?.Log.Records
            ?? (IReadOnlyList<PublishRecord>)[];

        var record = PublishRecord.ForLinkedPdf(
            pdf, pages, link, placements, existed, DateTimeOffset.Now);

        using var transaction = new Transaction(doc, Names.PublishTransaction);
        try
        {
            transaction.Start();
            LinkStorage.AddPublish(doc, info.Home, record);
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(L.T("Revit rolled the change back"));
            return null;
        }
        catch (Exception ex)
        {
            Log.Write("publish record not saved for the linked PDF: " + ex.Message);
            if (transaction.HasStarted()) transaction.RollBack();
            MarkStore.ForgetRecord(doc);
            return ex.Message;
        }
    }
}

/// <summary>
/// How a PDF-link attempt ended, for a caller that is not a dialog: the words the flow
/// showed, the table it confirmed, and the count placed.
/// A script reads `Linked` and `Recorded` rather than parsing the words; the interface
/// shows `Text`.
/// </summary>
internal sealed class LinkPdfOutcome(
    string text, LinkTable? table = null, int linked = 0, bool recorded = false)
{
    /// <summary>The words the flow showed, or empty when it stopped with nothing to say.</summary>
    public string Text { get; } = text;

    /// <summary>
    /// The table the flow confirmed, or null when none was made.
    /// </summary>
    public LinkTable? Table { get; } = table;

    /// <summary>How many placements were linked; 0 for a rejection.</summary>
    public int Linked { get; } = linked;

    /// <summary>
    /// Whether the publish record was written. False with Linked &gt; 0 is the case the
    /// words hide: the PDF is linked but the watcher will not place it on its own.
    /// </summary>
    public bool Recorded { get; } = recorded;
}
