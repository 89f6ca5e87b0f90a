using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RibbonLink.Apply;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Measuring;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Views;
using RibbonLink.Identity;
using RibbonLink.Linking;
using RibbonLink.Measuring;
using RibbonLink.Publishing;
using RibbonLink.Pulling;
using RibbonLink.Views;

namespace RibbonLink;

/// <summary>What the commands share: the project in session and the sheets chosen in it.</summary>
internal static class Commands
{
    public const string Title = "Red Ribbon";

    /// <summary>The active project, or null after telling the user to open one.</summary>
    public static Document? Project(ExternalCommandData data)
    {
        var doc = data.Application.ActiveUIDocument?.Document;
        if (doc != null && ModelReader.IsProject(doc)) return doc;
        TaskDialog.Show(Title, L.T("Open a project first."));
        return null;
    }

    /// <summary>The sheets selected, in sheet order, or null after telling the user to choose some.</summary>
    public static List<ViewSheet>? Sheets(ExternalCommandData data, Document doc)
    {
        var sheets = data.Application.ActiveUIDocument!.Selection.GetElementIds()
            .Select(doc.GetElement).OfType<ViewSheet>()
            .OrderBy(s => s.SheetNumber, SheetOrder.Instance).ToList();
        if (sheets.Count > 0) return sheets;
        TaskDialog.Show(Title, L.T("Choose the sheets in the Project Browser first."));
        return null;
    }

    /// <summary>Runs a command's work; what goes wrong is shown, logged, and fails the command.</summary>
    public static Result Run(string name, ref string message, Func<Result> work)
    {
        try { return work(); }
        catch (Exception e)
        {
            Log.Write(name + " failed: " + e);
            message = e.Message;
            TaskDialog.Show(Title, L.F("{command} failed:\n{error}", ("command", name), ("error", e.Message)));
            return Result.Failed;
        }
    }
}

public sealed class PublishSheetsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) =>
        Commands.Run("Publish Sheets", ref message, () =>
        {
            if (Commands.Project(data) is not { } doc || Commands.Sheets(data, doc) is not { } sheets) return Result.Cancelled;
            var folder = PublishFiles.Folder(UserSettings.Current.PdfFolder, Path.GetTempPath());
            var result = Publisher.Run(doc, sheets, folder, string.Empty);
            var sent = Host.Send(result.Message);
            Host.RefreshModels(data.Application.Application);
            TaskDialog.Show(Commands.Title, L.NF("{n} sheet published to {file}.", "{n} sheets published to {file}.", sheets.Count,
                ("file", result.Pdf)) + (sent ? string.Empty : "\n\n" + L.T("Red Ribbon is not connected: open the PDF there to see it.")));
            return Result.Succeeded;
        });
}

public sealed class LinkPdfCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) =>
        Commands.Run("Link PDF", ref message, () =>
        {
            LinkPdfFlow.Run(data.Application, null);
            return Result.Succeeded;
        });
}

public sealed class PullCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) =>
        Commands.Run("Pull Markups", ref message, () =>
        {
            if (Commands.Project(data) is not { } doc) return Result.Cancelled;
            PullService.Request(MarkStore.KeyOf(doc), PullReason.Manual);
            return Result.Succeeded;
        });
}

public sealed class ViewsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) =>
        Commands.Run("Markups in Views", ref message, () =>
        {
            if (Commands.Project(data) is not { } doc) return Result.Cancelled;
            var info = ModelReader.Read(doc);
            var current = UserSettings.Current.ViewsOf(info.Home);
            var dialog = new TaskDialog(ViewWords.Title)
            {
                MainInstruction = ViewWords.Question(doc.Title),
                MainContent = ViewWords.Content,
                CommonButtons = TaskDialogCommonButtons.Cancel,
            };
            for (var i = 0; i < ViewModes.All.Count; i++)
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1 + i, ViewWords.Link(ViewModes.All[i], current));
            var answer = (int)dialog.Show() - (int)TaskDialogResult.CommandLink1;
            if (answer < 0 || answer >= ViewModes.All.Count) return Result.Cancelled;
            TaskDialog.Show(Commands.Title, ViewsSetting.Choose(doc, info, ViewModes.All[answer], true).Text);
            return Result.Succeeded;
        });
}

public sealed class HideCopiesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) =>
        Commands.Run("Hide/Show Copies", ref message, () =>
        {
            if (Commands.Project(data) is not { } doc || Commands.Sheets(data, doc) is not { } sheets) return Result.Cancelled;
            var groups = sheets.SelectMany(s => ViewCopyHiding.OfSheet(doc, s)).ToList();
            if (groups.Count == 0)
            {
                TaskDialog.Show(Commands.Title, L.T("These sheets' markups have no copies in views."));
                return Result.Cancelled;
            }
            var hide = !ViewCopyHiding.AllHidden(doc, groups);
            using var t = new Transaction(doc, hide ? Names.HideTransaction : Names.ShowTransaction);
            t.Start();
            ViewCopyHiding.Set(groups, hide);
            t.Commit();
            TaskDialog.Show(Commands.Title, hide
                ? L.NF("The copies are hidden in {n} view.", "The copies are hidden in {n} views.", groups.Count)
                : L.NF("The copies are shown in {n} view.", "The copies are shown in {n} views.", groups.Count));
            return Result.Succeeded;
        });
}

public sealed class RemoveCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) =>
        Commands.Run("Remove Markups", ref message, () =>
        {
            if (Commands.Project(data) is not { } doc || Commands.Sheets(data, doc) is not { } sheets) return Result.Cancelled;
            var count = sheets.Sum(s => MarkupRemover.Count(doc, s));
            var ask = new TaskDialog(Commands.Title)
            {
                MainInstruction = L.NF("Remove {n} markup element from the chosen sheets?",
                    "Remove {n} markup elements from the chosen sheets?", count),
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No,
            };
            if (count == 0 || ask.Show() != TaskDialogResult.Yes) return Result.Cancelled;
            var report = MarkupRemover.Remove(doc, sheets);
            TaskDialog.Show(Commands.Title,
                L.F("{elements} elements and {copies} copies removed from {sheets} sheets.",
                    ("elements", report.Elements), ("copies", report.Copies), ("sheets", report.Sheets))
                + (report.Skipped.Count == 0 ? string.Empty : "\n" + string.Join("\n", report.Skipped)));
            return Result.Succeeded;
        });
}

public sealed class MeasureCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) =>
        Commands.Run("Measure Link", ref message, () =>
        {
            if (Commands.Project(data) is not { } doc || Commands.Sheets(data, doc) is not { } sheets) return Result.Cancelled;
            var now = DateTimeOffset.Now;
            var folder = MeasureFiles.Folder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), now);
            var runs = MeasureRun.Prepare(doc, sheets);
            var notes = new List<string>();
            var batch = MeasureRun.Execute(doc, runs, folder, notes);
            var app = data.Application.Application;
            var options = SheetExporter.Options(string.Empty);
            var report = new MeasureReport(MeasureReport.Version, MeasureReport.RevitVersion(app.VersionNumber, app.SubVersionNumber),
                doc.Title, MeasureReport.Stamp(now),
                new MeasureExport(options.PaperFormat.ToString(), options.ZoomPercentage, options.PaperPlacement.ToString()),
                runs.Select(r => r.ToReport()).ToList(), batch, null, notes);
            var active = data.Application.ActiveUIDocument!.ActiveView;
            MeasureFinish.Begin(data.Application, report, folder, active is ViewSheet, active.ViewType.ToString());
            return Result.Succeeded;
        });
}
