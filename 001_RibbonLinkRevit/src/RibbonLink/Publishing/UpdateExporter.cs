/*
 * Handle finds the linked model for an export request and keeps only the requested ids that
 * resolve to non-placeholder sheets in it. It publishes them to a folder under the temp path and
 * sends the result message to the host. It records the PDF, the sheets' UniqueIds, whether
 * delivery worked and the time in Answers. A missing model, no usable sheets or an exception are
 * sent to the host as errors and add nothing to Answers.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RibbonLink.Core.Auto;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Storage;
using RibbonLink.Identity;

namespace RibbonLink.Publishing;

/// <summary>
/// Updates a markup drawing: exports the requested sheets of the linked model to a new PDF and
/// sends it to Red Ribbon. Every answer is kept in <see cref="Answers"/>, together with whether it
/// could be delivered.
/// </summary>
internal static class UpdateExporter
{
    /// <summary>
    /// Writes lock the list itself, so anyone reading it from another thread should take the same
    /// lock.
    /// </summary>
    public static List<AutoAnswered> Answers { get; } = [];

    public static void Handle(UIApplication app, Export request)
    {
        var target = DocumentResolver.FindModel(app.Application, request.Link, out var reason);
        if (target is null)
        {
            Log.Write($"export: {reason}");
            Host.Send(new Error($"export: {reason}"));
            return;
        }

        var sheets = new List<ViewSheet>();
        // Ids that are missing, not sheets or placeholders are only logged; the export goes on
        // with the rest.
        foreach (var id in request.Sheets)
            if (target.Doc.GetElement(id) is ViewSheet s && !s.IsPlaceholder) sheets.Add(s);
            else Log.Write($"export: sheet {id} is not in {target.Info.Title}");

        if (sheets.Count == 0)
        {
            Host.Send(new Error($"export: none of the sheets are in {target.Info.Title}"));
            return;
        }

        var destination = PublishFiles.DefaultFolder(Path.GetTempPath());
        try
        {
            var result = Publisher.Run(target.Doc, sheets, destination, PublishRecord.UpdateKind);
            var delivered = Host.Send(result.Message);
            // An undelivered result is still recorded, with delivered set to false.
            if (!delivered)
                Log.Write($"export: the new PDF {result.Pdf} could not be sent, Red Ribbon is not connected");
            lock (Answers)
                Answers.Add(new AutoAnswered(
                    result.Pdf,
                    sheets.ConvertAll(s => s.UniqueId),
                    delivered,
                    DateTimeOffset.Now));
        }
        catch (Exception e)
        {
            // A failure in Publisher.Run or in sending the result ends here, and no answer is
            // recorded.
            Log.Write($"export failed: {e}");
            Host.Send(new Error($"export failed: {e.Message}"));
        }
    }
}
