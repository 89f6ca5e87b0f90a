using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RibbonLink.Apply;
using RibbonLink.Auto;
using RibbonLink.Core.Localization;
using RibbonLink.Markups;
using RibbonLink.Identity;
using RibbonLink.Measuring;
using RibbonLink.Pulling;
using RibbonLink.Views;
using RibbonLink.Watching;

namespace RibbonLink;

/// <summary>
/// The add-in as Revit starts it (RibbonLink.addin): the ribbon panel with its commands, the link
/// to Red Ribbon, and the watchers and services; all stopped again when Revit closes.
/// </summary>
public sealed class App : IExternalApplication
{
    private static bool _modelsChanged;

    public Result OnStartup(UIControlledApplication ui)
    {
        L.UseRevitLanguage(ui.ControlledApplication.Language);
        AddPanel(ui);
        Host.Start(ui);
        PaneHost.Register(ui);
        ChangeWatcher.Start(ui);
        Overlay3D.Start(ui);
        MeasureFinish.Attach(ui);
        PullService.Start();
        ui.ControlledApplication.DocumentOpened += OnOpened;
        ui.ControlledApplication.DocumentClosing += OnClosing;
        ui.ControlledApplication.DocumentSaved += OnSaved;
        ui.Idling += OnIdling;
        ui.ViewActivated += OnViewActivated;
        AutoRun.Start(ui, Environment.GetEnvironmentVariable(AutoRun.ScriptVariable));
        Log.Write("started");
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication ui)
    {
        ui.ControlledApplication.DocumentOpened -= OnOpened;
        ui.ControlledApplication.DocumentClosing -= OnClosing;
        ui.ControlledApplication.DocumentSaved -= OnSaved;
        ui.Idling -= OnIdling;
        ui.ViewActivated -= OnViewActivated;
        AutoRun.Stop();
        PullService.Stop();
        MeasureFinish.Detach();
        Overlay3D.Stop();
        ChangeWatcher.Stop();
        Host.Stop();
        Log.Write("stopped");
        return Result.Succeeded;
    }

    private static void AddPanel(UIControlledApplication ui)
    {
        var panel = ui.CreateRibbonPanel("Red Ribbon");
        var assembly = typeof(App).Assembly.Location;
        foreach (var (command, text) in new (Type, string)[]
                 {
                     (typeof(PublishSheetsCommand), "Publish Sheets"), (typeof(LinkPdfCommand), "Link PDF"),
                     (typeof(PullCommand), "Pull Markups"), (typeof(ViewsCommand), "Markups in Views"),
                     (typeof(HideCopiesCommand), "Hide/Show Copies"), (typeof(RemoveCommand), "Remove Markups"),
                     (typeof(MeasureCommand), "Measure Link"),
                 })
            panel.AddItem(new PushButtonData(command.Name, L.T(text), assembly, command.FullName!));
    }

    private static void OnOpened(object? sender, DocumentOpenedEventArgs e)
    {
        if (sender is Autodesk.Revit.ApplicationServices.Application app) Host.RefreshModels(app);
        if (ModelReader.IsProject(e.Document)) PullService.Request(MarkStore.KeyOf(e.Document), PullReason.Opened);
        Overlay3D.Refresh(e.Document);
    }

    private static void OnClosing(object? sender, DocumentClosingEventArgs e)
    {
        _modelsChanged = true;
        Overlay3D.Forget(e.Document);
        MarkStore.Forget(e.Document);
    }

    /// <summary>Once the model is saved, the sheets that changed are told to Red Ribbon to read again.</summary>
    private static void OnSaved(object? sender, DocumentSavedEventArgs e) => SheetChanges.Flush(e.Document);

    /// <summary>The pane shows the view that is active now.</summary>
    private static void OnViewActivated(object? sender, ViewActivatedEventArgs e)
    {
        if (sender is UIApplication app) PaneHost.Refresh(app);
    }

    private static void OnIdling(object? sender, IdlingEventArgs e)
    {
        if (!_modelsChanged || sender is not UIApplication app) return;
        _modelsChanged = false;
        Host.RefreshModels(app.Application);
    }
}
