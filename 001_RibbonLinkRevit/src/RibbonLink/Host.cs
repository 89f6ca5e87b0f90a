using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using RibbonLink.Apply;
using RibbonLink.Core.Link;
using RibbonLink.Core.Pane;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Pulling;
using RibbonLink.Identity;
using RibbonLink.Pulling;
using RibbonLink.Watching;

namespace RibbonLink;

/// <summary>
/// What the add-in holds for the session: the link to Red Ribbon, the links it carries live, the
/// sync state of each markup, and the three external events that get work into Revit's API context.
/// </summary>
internal static class Host
{
    /// <summary>Names the pipe instead of the user's own, for a Red Ribbon started with another one.</summary>
    public const string PipeVariable = "RIBBON_LINK_PIPE";

    private static ExternalEvent? _writer, _watch, _pull;
    private static IReadOnlyList<ModelInfo> _models = [], _greeted = [];

    public static LinkClient? Client { get; private set; }
    public static LiveLinks Live { get; } = new();
    public static SyncStatus Status { get; } = new();

    public static void Start(UIControlledApplication ui)
    {
        _writer = ExternalEvent.Create(new Writer());
        _watch = ExternalEvent.Create(new WatchWriter());
        _pull = ExternalEvent.Create(new PullWriter());

        var revit = ui.ControlledApplication.VersionNumber;
        var pid = Environment.ProcessId;
        Client = new LinkClient(new LinkClientOptions
        {
            PipeName = PipeNames.For(UserSid(), Environment.GetEnvironmentVariable(PipeVariable) ?? string.Empty),
            Hello = () => new Hello(1, revit, pid, _greeted = _models),
            Inbound = () => _writer?.Raise(),
            Log = Log.Write,
        });
        Client.Connected += () =>
        {
            Log.Write("linked to Red Ribbon on " + Client.PipeName);
            // Models that opened while the hello was on its way are told now.
            if (_models != _greeted) Send(new Models(_models));
        };
        Client.Disconnected += () => Live.Reset();
        Client.Start();
    }

    public static void Stop()
    {
        Client?.Dispose();
        Client = null;
        Live.Reset();
        _writer?.Dispose();
        _watch?.Dispose();
        _pull?.Dispose();
        _writer = _watch = _pull = null;
    }

    /// <summary>Sends a message; false when Red Ribbon is not connected.</summary>
    public static bool Send(Msg msg) => Client?.Send(msg) == true;

    public static void RaiseWatch() => _watch?.Raise();

    public static void RaisePull() => _pull?.Raise();

    /// <summary>The open models, as the next hello names them and as Red Ribbon is told now.</summary>
    public static void RefreshModels(Application app)
    {
        _models = ModelReader.OpenProjects(app).Select(ModelReader.Read).ToList();
        Send(new Models(_models));
    }

    private static string UserSid() =>
        OperatingSystem.IsWindows()
            ? System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName
            : Environment.UserName;
}
