using Autodesk.Revit.DB;
using RibbonLink.Apply;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Storage;
using RibbonLink.Identity;
using RibbonLink.Storage;

namespace RibbonLink.Publishing;

/// <summary>What a publish made: the message that tells Red Ribbon, and the PDF.</summary>
internal sealed record PublishResult(Publish Message, string Pdf);

/// <summary>
/// Publishes sheets: exports them to one PDF, writes the manifest beside it, and records the
/// publish in the model's link so what comes back can be placed on its sheets.
/// </summary>
internal static class Publisher
{
    /// <summary>Why the model's link cannot be written here, or null when it can.</summary>
    public static string? CannotLink(Document doc, ModelInfo info)
    {
        if (doc.IsReadOnly) return "read-only";
        if (info.Kind == ModelKind.Central) return "central model";
        return Worksharing.StorageBlocker(doc);
    }

    /// <summary>Exports the sheets in sheet order; a round of the kind <see cref="PublishRecord.UpdateKind"/>
    /// is not kept in the publish log.</summary>
    public static PublishResult Run(Document doc, List<ViewSheet> sheets, string folder, string kind)
    {
        var info = ModelReader.Read(doc);
        var logged = PublishRecord.IsLogged(kind);
        var blocker = CannotLink(doc, info);
        if (logged && blocker != null)
            throw new InvalidOperationException(L.F("The model cannot be linked here: {problem}", ("problem", Core.Pane.FailureWords.Show(blocker))));

        var ordered = sheets.OrderBy(s => s.SheetNumber, SheetOrder.Instance).ToList();
        var link = MarkStore.Record(doc)?.Link ?? (blocker == null ? Record(doc, info, null).Link : string.Empty);
        var now = DateTimeOffset.Now;
        var pdf = SheetExporter.Export(doc, ordered, folder, PublishFiles.PdfName(doc.Title, now, kind));
        var publish = PublishBuilder.Build(info.Home, link, pdf, SheetExporter.Describe(doc, ordered), doc.Title,
            note => Log.Write("publish: " + note));
        File.WriteAllText(PublishFiles.ManifestPath(pdf), PublishFiles.Manifest(publish), new System.Text.UTF8Encoding(false));
        if (logged) Record(doc, info, PublishRecord.From(publish, now, PdfId.Read(pdf)));
        return new PublishResult(publish, pdf);
    }

    /// <summary>Makes the model's link if it has none, and logs the publish when there is one.</summary>
    private static LinkRecord Record(Document doc, ModelInfo info, PublishRecord? publish)
    {
        using var transaction = new Transaction(doc, Names.PublishTransaction);
        try
        {
            transaction.Start();
            WarningSwallower.Install(transaction);
            var record = publish == null ? LinkStorage.EnsureLink(doc, info.Home) : LinkStorage.AddPublish(doc, info.Home, publish);
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(L.T("Revit rolled the change back"));
            return record;
        }
        catch (Exception)
        {
            if (transaction.HasStarted()) transaction.RollBack();
            MarkStore.ForgetRecord(doc);
            throw;
        }
    }
}
