using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json.Linq;
using RevitRunner;

namespace RibbonLink.Tests;

/// <summary>
/// The add-in started once for the test run, as Revit starts it (from its manifest, in the runner),
/// linked to a Red Ribbon the test plays: a pipe server that welcomes the add-in and keeps what it says.
/// </summary>
public sealed class AddIn : IDisposable
{
    public static readonly string Pipe = "ribbon-link-tests-" + Environment.ProcessId;
    private readonly NamedPipeServerStream _pipe = new(Pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    private readonly BlockingCollection<JObject> _heard = new();
    private StreamWriter _writer;

    public AddIn()
    {
        Root = Path.Combine(Path.GetTempPath(), "addin-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("RIBBON_LINK_PIPE", Pipe);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        // The user's folders exist on Windows; here .NET names none (ReviewStore.Path, UserSettings) until they do.
        foreach (var folder in new[] { "data", "config" }) Directory.CreateDirectory(Path.Combine(Root, folder));
        // Red Ribbon's batch commands: the stand-in built beside the tests, found where its installer says.
        Directory.CreateDirectory(Path.Combine(Root, "data", "Ribbon"));
        File.WriteAllText(Path.Combine(Root, "data", "Ribbon", "ribbon.json"), new JObject { ["exe"] = Path.Combine(AppContext.BaseDirectory, "ribbon") }.ToString());
        _ = Task.Run(Serve);
        Session = new Session(Path.Combine(AppContext.BaseDirectory, "RibbonLink.addin"));
        Until(() => _writer != null);
    }

    public string Root { get; }
    public Session Session { get; }

    /// <summary>A copy of a model made in the test, opened and made active.</summary>
    public string Open(string name, string json)
    {
        var file = Path.Combine(Root, name + ".json");
        File.WriteAllText(file, json.Replace("$FILE", file));
        Session.Do("open " + file);
        return file;
    }

    public void Send(string line) { lock (_pipe) _writer.WriteLine(line); }

    /// <summary>The next line of this type (that matches) the add-in sends, idling Revit meanwhile.</summary>
    public JObject Heard(string type, Func<JObject, bool> match = null)
    {
        JObject found = null;
        Until(() =>
        {
            while (found == null && _heard.TryTake(out var o)) if ((string)o["type"] == type && match?.Invoke(o) != false) found = o;
            return found != null;
        });
        return found;
    }

    public void Until(Func<bool> done)
    {
        var until = Environment.TickCount64 + 10000;
        while (!done())
        {
            Assert.True(Environment.TickCount64 < until, "timed out");
            Session.Wait(20);
        }
    }

    private async Task Serve()
    {
        await _pipe.WaitForConnectionAsync();
        var reader = new StreamReader(_pipe, new UTF8Encoding(false));
        var writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        for (string line; (line = await reader.ReadLineAsync()) != null;)
        {
            var o = JObject.Parse(line);
            if ((string)o["type"] == "hello") { writer.WriteLine("{\"type\":\"welcome\",\"v\":1,\"ribbon\":\"test\"}"); _writer = writer; }
            _heard.Add(o);
        }
    }

    public void Dispose()
    {
        Session.Exit();
        _pipe.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

[CollectionDefinition(nameof(AddIn))]
public sealed class AddInCollection : ICollectionFixture<AddIn> { }
