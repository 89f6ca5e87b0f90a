// Stand-in for Revit running an add-in: reads the .addin manifest, creates the add-in's
// IExternalApplication and calls OnStartup, opens the models, raises Idling (which runs raised
// external events), and does what a user does, one line at a time from stdin:
//   open <model.json>            open a model and make it active
//   view <sheet number|view name> make a sheet or view active
//   select <sheet numbers|ids>   select sheets or elements in the active model
//   command <class name>         run a ribbon command, as clicking its button does
//   answer <yes|no|ok|cancel|close|link N>  the answer to the next task dialog
//   state                        print the active model, view, selection and zoom
//   save                         save the active model
//   wait <ms>                    keep idling for a while
//   exit                         OnShutdown, save the open models, quit
using System.Collections.Concurrent;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitRunner;

public sealed class Session
{
    private readonly UIApplication _app = UIApplication.Current;
    private readonly IExternalApplication _addIn;
    private readonly System.Reflection.Assembly _assembly;

    public Session(string manifest)
    {
        var addIn = XDocument.Load(manifest).Root.Elements("AddIn").Single(a => (string)a.Attribute("Type") == "Application");
        _assembly = Engine.Load(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), (string)addIn.Element("Assembly")));
        _addIn = (IExternalApplication)Activator.CreateInstance(_assembly.GetType((string)addIn.Element("FullClassName"), true));
        if (_addIn.OnStartup(_app) != Result.Succeeded) throw new InvalidOperationException("the add-in did not start");
        Console.WriteLine("started " + addIn.Element("Name")?.Value + "; ribbon: " +
                          string.Join(", ", _app.GetRibbonPanels().SelectMany(p => p.Buttons).Select(b => b.Text)));
    }

    public Document Active => _app.ActiveUIDocument?.Document;

    /// <summary>Runs the user's lines as they come, idling in between, until exit.</summary>
    public void Run(TextReader input)
    {
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = input.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (true)
        {
            _app.Idle();
            if (!lines.TryTake(out var line, 50))
            {
                if (lines.IsCompleted) line = "exit";
                else continue;
            }
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            if (!Do(line.Trim())) return;
        }
    }

    /// <summary>One user action; false once the session is over.</summary>
    public bool Do(string line)
    {
        var (verb, rest) = line.IndexOf(' ') is var cut and > 0 ? (line[..cut], line[(cut + 1)..].Trim()) : (line, string.Empty);
        try
        {
            switch (verb)
            {
                case "open": _app.OpenAndActivateDocument(rest); break;
                case "view": _app.ActiveUIDocument.ActiveView = Find(rest) as View ?? throw new ArgumentException("no view " + rest); break;
                case "select": _app.ActiveUIDocument.Selection.SetElementIds(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => Find(w).Id).ToList()); break;
                case "command": return Command(rest);
                case "answer": TaskDialog.Answers.Enqueue(Answer(rest)); break;
                case "save": Active.Save(); break;
                case "state": State(); break;
                case "wait": Wait(int.Parse(rest)); break;
                case "exit": Exit(); return false;
                default: Console.WriteLine("unknown: " + verb); break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("failed: " + e.Message);
        }
        return true;
    }

    private void State()
    {
        var ui = _app.ActiveUIDocument;
        if (ui == null) { Console.WriteLine("no model open"); return; }
        var view = ui.ActiveView;
        var zoom = ui.GetOpenUIViews().Single().GetZoomCorners();
        Console.WriteLine($"model {Active.Title}; view {(view as ViewSheet)?.SheetNumber ?? view?.Name}; " +
                          $"selected [{string.Join(" ", ui.Selection.GetElementIds())}]; zoom {zoom[0]} {zoom[1]}");
    }

    public void Wait(int ms)
    {
        var until = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < until)
        {
            _app.Idle();
            Thread.Sleep(20);
        }
    }

    public void Exit()
    {
        _addIn.OnShutdown(_app);
        foreach (var doc in _app.Application.Documents.ToList()) doc.Close(true);
        Console.WriteLine("exited");
    }

    private bool Command(string name)
    {
        Type[] types;
        try { types = _assembly.GetTypes(); }
        catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.OfType<Type>().ToArray(); } // the add-in's WPF windows don't load here
        var type = types.SingleOrDefault(t => t.Name == name || t.FullName == name)
                   ?? throw new ArgumentException("no command " + name);
        string message = null;
        var result = ((IExternalCommand)Activator.CreateInstance(type)).Execute(new ExternalCommandData(_app), ref message, new ElementSet());
        Console.WriteLine(name + ": " + result + (message == null ? string.Empty : " (" + message + ")"));
        return true;
    }

    /// <summary>A sheet by its number, a view by its name, or an element by its id.</summary>
    private Element Find(string word) =>
        (Element)new FilteredElementCollector(Active).OfType<ViewSheet>().FirstOrDefault(s => s.SheetNumber == word)
        ?? new FilteredElementCollector(Active).OfType<View>().FirstOrDefault(v => v.Name == word)
        ?? (long.TryParse(word, out var id) ? Active.GetElement(new ElementId(id)) : null)
        ?? throw new ArgumentException("nothing called " + word);

    private static TaskDialogResult Answer(string word) =>
        word.StartsWith("link ") ? TaskDialogResult.CommandLink1 + int.Parse(word[5..]) - 1 : Enum.Parse<TaskDialogResult>(word, true);
}
