using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;

namespace RibbonLink.Measuring;

/// <summary>What the probe has noted so far: the view types Revit asked about, and whether a sheet was drawn.</summary>
internal sealed record ProbeSnapshot(IReadOnlyList<string> Asked, bool SheetRendered);

/// <summary>
/// Registers for DirectContext3D only to note which views Revit asks about. It never draws and
/// returns a tiny bounding box.
///
/// Whether Revit even asks a view for DirectContext3D nodes depends on the view type, which is
/// exactly the thing a measurement wants to know.
/// </summary>
internal sealed class DirectContextProbe : IDirectContext3DServer
{
    private static readonly Guid Id = new("5d3b8f0e-6a1c-4c52-9d7e-2b94a8c1f3e6");

    /// <summary>Static because Revit asks the registered object on its own schedule, not ours.</summary>
    public static DirectContextProbe Instance { get; } = new();

    private volatile bool _listening;
    private bool _sheetRendered;
    private readonly List<string> _asked = [];
    private readonly object _gate = new();

    private DirectContextProbe() { }

    /// <summary>Registers the probe and makes it an active DirectContext3D server.</summary>
    public static bool Start(out string problem)
    {
        try
        {
            if (Service() is not { } service)
            {
                problem = "Revit has no DirectContext3D service.";
                return false;
            }
            Instance.Reset();
            if (!service.IsRegisteredServerId(Id)) service.AddServer(Instance);
            var active = new List<Guid>(service.GetActiveServerIds());
            if (!active.Contains(Id)) { active.Add(Id); service.SetActiveServers(active); }
            Instance._listening = true;
            problem = string.Empty;
            return true;
        }
        catch (Exception e)
        {
            Log.Write($"DirectContext3D probe not started: {e}");
            Instance._listening = false;
            problem = e.Message;
            return false;
        }
    }

    public static ProbeSnapshot Snapshot()
    {
        lock (Instance._gate)
            return new ProbeSnapshot(new List<string>(Instance._asked), Instance._sheetRendered);
    }

    /// <summary>
    /// Stops listening and tries to unregister the server; if Revit refuses, it stays registered
    /// but inactive.
    /// </summary>
    public static void Stop()
    {
        Instance._listening = false;
        try
        {
            if (Service() is not { } service) return;
            var active = new List<Guid>(service.GetActiveServerIds());
            if (active.Remove(Id)) service.SetActiveServers(active);
            try { service.RemoveServer(Id); }
            catch (Exception e) { Log.Write($"DirectContext3D probe stays registered but inactive: {e.Message}"); }
        }
        catch (Exception e) { Log.Write($"DirectContext3D probe not stopped: {e}"); }
    }

    private static MultiServerService? Service()
    {
        return ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService;
    }

    private void Reset()
    {
        lock (_gate)
        {
            _asked.Clear();
            _sheetRendered = false;
        }
    }

    private void Note(View view, bool rendering)
    {
        if (view is null) return;
        var type = view.ViewType;
        lock (_gate)
        {
            if (!rendering && !_asked.Contains(type.ToString())) _asked.Add(type.ToString());
            if (rendering && type == ViewType.DrawingSheet) _sheetRendered = true;
        }
    }

    public Guid GetServerId() => Id;
    public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.DirectContext3DService;
    public string GetName() => "Ribbon Measure Link probe";
    public string GetVendorId() => "RBBN";
    public string GetDescription() => "Notes which views Revit asks about; draws nothing.";
    public string GetApplicationId() => "RibbonLink";
    public string GetSourceId() => "MeasureLink";

    public bool UsesHandles() => false;

    public bool CanExecute(View dBView)
    {
        if (!_listening) return false;
        try { Note(dBView, rendering: false); }
        catch (Exception e) { Log.Write($"DirectContext3D probe: CanExecute: {e.Message}"); }
        return true;
    }

    /// <summary>Tiny: the probe gives Revit next to nothing to clip against.</summary>
    public Outline GetBoundingBox(View dBView) => new(XYZ.Zero, new XYZ(0.01, 0.01, 0.01));

    public bool UseInTransparentPass(View dBView) => false;

    public void RenderScene(View dBView, DisplayStyle displayStyle)
    {
        try { Note(dBView, rendering: true); }
        catch (Exception e) { Log.Write($"DirectContext3D probe: RenderScene: {e.Message}"); }
    }
}
