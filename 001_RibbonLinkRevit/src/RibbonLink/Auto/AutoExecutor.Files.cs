using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RibbonLink.Apply;
using RibbonLink.Core.Auto;
using RibbonLink.Core.Geometry;
using RibbonLink.Identity;
using RibbonLink.Measuring;

namespace RibbonLink.Auto;

/// <summary>
/// The steps that make new files from the model through Revit, in the run's folder: a central model and a new local
/// of it, images of its views, and the portrait title block family, made from Revit's template and placed on a sheet.
/// </summary>
internal sealed partial class AutoExecutor
{
    /// <summary>How wide each image is, in pixels; the view fits it.</summary>
    private const int ImagePixels = 1024;

    /// <summary>The model saved as a central model; a central model is left as it is.</summary>
    private StepResult MakeCentral()
    {
        var doc = Doc;
        var already = doc.IsWorkshared && Central(doc) == doc.PathName;
        if (!already)
        {
            if (!doc.IsWorkshared) Collaborate(doc);
            var options = new SaveAsOptions { OverwriteExistingFile = true };
            options.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
            doc.SaveAs(Path.Combine(_out, doc.Title + " central" + Path.GetExtension(doc.PathName)), options);
        }
        _fields = AutoResults.MadeCentral(Central(doc)!, already);
        return StepResult.Done;
    }

    /// <summary>A new local model of the model's central, named as Revit names one, opened and made the active model.</summary>
    private StepResult MakeLocal()
    {
        var doc = Doc;
        if (!doc.IsWorkshared)
        {
            _fields = AutoResults.MadeLocal(null, null, null, null, false, null, "the model is not workshared");
            return StepResult.Done;
        }
        var central = Central(doc)!;
        var target = ModelPathUtils.ConvertUserVisiblePathToModelPath(Path.Combine(_out,
            Path.GetFileNameWithoutExtension(central) + "_" + App.Application.Username + Path.GetExtension(central)));
        WorksharingUtils.CreateNewLocal(ModelPathUtils.ConvertUserVisiblePathToModelPath(central), target);
        var local = App.OpenAndActivateDocument(target, new OpenOptions(), false).Document;
        var info = ModelReader.Read(local);
        _fields = AutoResults.MadeLocal(local.PathName, Central(local), info.Kind.ToString(), info.Home,
            MarkStore.Record(doc) != null && MarkStore.Record(local) == null, info.ProjectNumber, null);
        return StepResult.Done;
    }

    /// <summary>Each printable view exported as a PNG image, into a folder of its own under images/.</summary>
    private StepResult ExportImages()
    {
        var doc = Doc;
        var files = new Dictionary<string, string>();
        var missing = new List<string>();
        foreach (var view in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate && v.CanBePrinted))
        {
            var folder = Path.Combine(_out, "images", view.Id.ToString());
            Directory.CreateDirectory(folder);
            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews, FilePath = Path.Combine(folder, "image"), ZoomType = ZoomFitType.FitToPage,
                PixelSize = ImagePixels, HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG,
            };
            options.SetViewsAndSheets([view.Id]);
            doc.ExportImage(options);
            var name = view is ViewSheet sheet ? sheet.SheetNumber : view.Name;
            if (files.ContainsKey(name)) name += " (" + view.Id + ")";  // a floor and a ceiling plan may share a name
            if (Directory.GetFiles(folder).FirstOrDefault() is { } file) files[name] = file;
            else missing.Add(name);
        }
        _fields = AutoResults.Images(files, missing);
        return missing.Count == 0 ? StepResult.Done : StepResult.Failed("Revit wrote no image of " + string.Join(", ", missing));
    }

    /// <summary>
    /// The portrait title block: a family made from Revit's template, saved in the run's folder and loaded (or the one
    /// loaded before, reused), then a sheet made with it. Over when the sheet is taller than wide.
    /// </summary>
    private StepResult PortraitSheet()
    {
        var doc = Doc;
        var rfa = Path.Combine(_out, AutoPortrait.FileName);
        var family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == AutoPortrait.FamilyName);
        var reused = family != null;
        var template = string.Empty;
        var draw = new AutoPortraitDraw(string.Empty, [], 0, []);
        if (family == null)
        {
            var app = App.Application;
            var candidates = AutoPortrait.TemplateCandidates(app.FamilyTemplatePath,
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), app.VersionNumber);
            template = candidates.FirstOrDefault(File.Exists)
                ?? throw new InvalidOperationException("there is no " + AutoPortrait.TemplateFile + " in " + string.Join(", ", candidates));
            var made = app.NewFamilyDocument(template);
            try
            {
                draw = DrawPortrait(made);
                made.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally { made.Close(false); }
            using var load = new Transaction(doc, "Load Family");
            load.Start();
            doc.LoadFamily(rfa, out family);
            load.Commit();
        }
        ViewSheet sheet;
        using (var t = new Transaction(doc, "New Sheet"))
        {
            t.Start();
            sheet = ViewSheet.Create(doc, family!.GetFamilySymbolIds().First());
            sheet.SheetNumber = AutoPortrait.SheetNumber;
            sheet.Name = AutoPortrait.SheetName;
            t.Commit();
        }
        var o = sheet.Outline;
        var outline = new Rect(o.Min.U, o.Min.V, o.Max.U, o.Max.V);
        var json = AutoPortrait.Json(new AutoPortraitReport(sheet.UniqueId, sheet.SheetNumber, sheet.Name, outline,
            MeasureRun.TitleBlockName(doc, sheet), rfa, template, reused, draw));
        Write("portrait.json", json);
        _fields = JObject.Parse(json);
        _fields["inches"] = AutoPortrait.Inches(outline);
        _fields["leftoverSummary"] = AutoPortrait.LeftoverSummary(draw);
        return AutoPortrait.IsPortrait(outline) ? StepResult.Done
            : StepResult.Failed("the sheet's title block is " + AutoPortrait.Inches(outline) + " in, not portrait");
    }

    /// <summary>
    /// In the template's view, each element it came with deleted, else moved out of the way, else left; then the six
    /// segments drawn. What is left beside them is reported, biggest first.
    /// </summary>
    private static AutoPortraitDraw DrawPortrait(Document family)
    {
        var view = new FilteredElementCollector(family).OfClass(typeof(View)).Cast<View>().First(v => !v.IsTemplate);
        var actions = new List<AutoClearAction>();
        var drawn = new HashSet<ElementId>();
        using (var t = new Transaction(family, "Portrait Title Block"))
        {
            t.Start();
            foreach (var e in new FilteredElementCollector(family, view.Id).ToElements())
                if (e.IsValidObject) actions.Add(Clear(family, e));
            foreach (var s in AutoPortrait.Segments())
                drawn.Add(family.FamilyCreate.NewDetailCurve(view, Line.CreateBound(new XYZ(s.X1, s.Y1, 0), new XYZ(s.X2, s.Y2, 0))).Id);
            t.Commit();
        }
        var left = new FilteredElementCollector(family, view.Id).Where(e => !drawn.Contains(e.Id))
            .Select(e => new AutoLeftover(e.GetType().Name, e.Category?.Name ?? string.Empty, e.Id.Value,
                e.get_BoundingBox(view) is { } b ? new Rect(b.Min.X, b.Min.Y, b.Max.X, b.Max.Y) : null)).ToList();
        return new AutoPortraitDraw(view.Name, actions, left.Count, AutoPortrait.Biggest(left));
    }

    /// <summary>An element the template came with, deleted; moved off to the left where Revit will not delete it.</summary>
    private static AutoClearAction Clear(Document family, Element e)
    {
        var kind = e.GetType().Name;
        try
        {
            family.Delete(e.Id);
            return new AutoClearAction(kind, e.Id.Value, AutoPortrait.Removed, string.Empty);
        }
        catch (Exception deleting)
        {
            try
            {
                ElementTransformUtils.MoveElement(family, e.Id, new XYZ(-2 * AutoPortrait.WidthFeet, 0, 0));
                return new AutoClearAction(kind, e.Id.Value, AutoPortrait.Moved, deleting.Message);
            }
            catch (Exception moving)
            {
                return new AutoClearAction(kind, e.Id.Value, AutoPortrait.Refused, deleting.Message + "; " + moving.Message);
            }
        }
    }
}
