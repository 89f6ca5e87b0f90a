// Stand-in for Red Ribbon's ribbon.exe command line: `ribbon serve --pipe NAME` (PipeServer.cs) and
// `ribbon batch <op> <file> [options]` (Batch.cs), as the add-in starts them.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RedRibbon;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length >= 1 && args[0] == "serve") return PipeServer.Run(new Args(args.Skip(1)));
        if (args.Length >= 2 && args[0] == "batch") return Batch.Run(args[1], new Args(args.Skip(2)));
        Console.Error.WriteLine("usage: ribbon serve --pipe NAME | ribbon batch revit-pages|revit-link|revit-marks|revit-review|revit-measure <file> [options]");
        return 2;
    }

    /// <summary>A JSON object with its strings kept as they are (no date parsing), as the core reads them.</summary>
    public static JObject Parse(string text) =>
        JObject.Load(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None });
}

/// <summary>The arguments after the op: positional ones and `--name value` options. `--in-place` takes no
/// value: the batch ops the core calls with it are the ones that write their input file.</summary>
public sealed class Args
{
    private readonly Dictionary<string, string> _options = new();

    public Args(IEnumerable<string> args)
    {
        var list = args.ToList();
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] == "--in-place") continue;
            if (list[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < list.Count) _options[list[i]] = list[++i];
            else Positional.Add(list[i]);
        }
    }

    public List<string> Positional { get; } = new();

    public string? this[string option] => _options.TryGetValue(option, out var v) ? v : null;
}
