namespace RibbonLink.Core.Pulling;

using Newtonsoft.Json.Linq;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;

/// <summary>
/// What the add-in already imported, keyed by source (a drawing per drawing, a set for sets), so a sheet is not painted twice.
/// Persisted: a reopened pull has to know which sets it had without asking Revit.
/// </summary>
public sealed class PullState
{
    /// <summary>Per source, the markup names imported onto each sheet.</summary>
    private readonly Dictionary<string, Dictionary<string, HashSet<string>>> _sources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Geometry remembered when no sheet carries it, so reopening the postponed PDF still lands its markups.</summary>
    private readonly Dictionary<string, SavedResolution> _resolved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Nothing worth writing; an empty state is the same as no file.</summary>
    public bool IsEmpty => _sources.Count == 0 && _resolved.Count == 0;

    /// <summary>
    /// A live view of the keys: Remove and Retain change it.
    /// </summary>
    public IReadOnlyCollection<string> Sources => _sources.Keys;

    /// <summary>True once that source has imported that sheet; an empty set still counts, because importing nothing is still an answer.</summary>
    public bool Has(string source, string sheet) =>
        _sources.TryGetValue(source, out var sheets) && sheets.ContainsKey(sheet);

    /// <summary>
    /// A missing source or sheet gives an empty set, the same as importing nothing. Has tells the
    /// two apart.
    /// </summary>
    public IReadOnlyCollection<string> Imported(string source, string sheet) =>
        _sources.TryGetValue(source, out var sheets) && sheets.TryGetValue(sheet, out var nms) ? nms : new string[0];

    public IReadOnlyCollection<string> Sheets(string source) =>
        _sources.TryGetValue(source, out var sheets) ? sheets.Keys : new string[0];

    /// <summary>
    /// Replaces any earlier set and copies the names, so later changes to nms do not reach the
    /// state.
    /// </summary>
    public void Set(string source, string sheet, IEnumerable<string> nms)
    {
        // Source keys ignore case; sheet keys and names are ordinal.
        if (!_sources.TryGetValue(source, out var sheets)) _sources[source] = sheets = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        sheets[sheet] = new HashSet<string>(nms, StringComparer.Ordinal);
    }

    /// <summary>
    /// Drops every sheet of that source but leaves its saved geometry.
    /// </summary>
    public void Remove(string source) => _sources.Remove(source);

    /// <summary>The geometry remembered for a drawing whose sheets could not be read; <see langword="null"/> when nothing is remembered.</summary>
    public SavedResolution? Resolution(string pdfKey) => _resolved.TryGetValue(pdfKey, out var saved) ? saved : null;

    /// <summary>Pass <see langword="null"/> once the drawing resolves normally, so stale geometry never outlives it.</summary>
    public void SetResolution(string pdfKey, SavedResolution? saved)
    {
        if (saved is null) _resolved.Remove(pdfKey);
        else _resolved[pdfKey] = saved;
    }

    /// <summary>Keep what the listing still names.</summary>
    public void Retain(IEnumerable<string> keys)
    {
        // Keys are matched ignoring case. An empty listing clears both sources and saved geometry.
        var live = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        // The keys are copied first, because removing while enumerating the dictionary would
        // throw.
        foreach (var source in _sources.Keys.ToList())
            if (!live.Contains(source)) _sources.Remove(source);
        foreach (var pdf in _resolved.Keys.ToList())
            if (!live.Contains(pdf)) _resolved.Remove(pdf);
    }

    /// <summary>
    /// Set copies each name set, so changing the clone's sets leaves this state untouched.
    /// </summary>
    public PullState Clone()
    {
        var copy = new PullState();
        foreach (var source in _sources)
            foreach (var sheet in source.Value) copy.Set(source.Key, sheet.Key, sheet.Value);
        foreach (var saved in _resolved) copy._resolved[saved.Key] = saved.Value;
        return copy;
    }

    public JObject ToJson()
    {
        var sources = new JArray();
        // Everything is sorted so equal content always serializes the same; SameAs depends on
        // that.
        foreach (var source in _sources.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
        {
            var byName = new JObject();
            foreach (var sheet in source.Value.OrderBy(s => s.Key, StringComparer.Ordinal))
                byName[sheet.Key] = new JArray(sheet.Value.OrderBy(n => n, StringComparer.Ordinal));
            sources.Add(new JObject { ["key"] = source.Key, ["sheets"] = byName });
        }
        var json = new JObject { ["sources"] = sources };

        // "resolved" is left out when empty, so a state without geometry writes only "sources".
        if (_resolved.Count > 0)
        {
            var resolved = new JArray();
            foreach (var pair in _resolved.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
            {
                var pdf = pair.Key;
                var saved = pair.Value;
                var pages = new JArray();
                foreach (var page in saved.Pages)
                {
                    var entry = new JObject { ["w"] = page.WidthPt, ["h"] = page.HeightPt };
                    if (page.Sheet is not null) entry["sheet"] = page.Sheet;
                    pages.Add(entry);
                }
                var item = new JObject { ["key"] = pdf };
                if (saved.Id is not null) item["id"] = saved.Id;
                item["pages"] = pages;
                resolved.Add(item);
            }
            json["resolved"] = resolved;
        }
        return json;
    }

    /// <summary>Whether nothing changed in either direction, so the writer need not touch the file.</summary>
    public bool SameAs(PullState other) => JToken.DeepEquals(ToJson(), other.ToJson());

    public static PullState FromJson(JToken? token)
    {
        var state = new PullState();
        if (token is not JObject json) return state;
        // Geometry is read before the sources check, so a file with no usable "sources" still
        // keeps it.
        ReadResolved(state, json["resolved"]);
        if (json["sources"] is not JArray sources) return state;
        foreach (var item in sources.OfType<JObject>())
        {
            if (item["key"]?.Type is not JTokenType.String) continue;
            if (item["sheets"] is not JObject byName) continue;
            var source = (string)item["key"]!;
            foreach (var sheet in byName)
                if (sheet.Value is JArray array) state.Set(source, sheet.Key, array.Where(n => n.Type is JTokenType.String).Select(n => (string)n!));
        }
        return state;
    }

    private static void ReadResolved(PullState state, JToken? token)
    {
        if (token is not JArray array) return;
        foreach (var item in array.OfType<JObject>())
        {
            if (item["key"]?.Type is not JTokenType.String) continue;
            if (item["pages"] is not JArray pages) continue;
            var states = new List<SavedPage>();
            foreach (var entry in pages)
            {
                // A page without a width or height still takes its slot, as 0 by 0, so later pages
                // keep their positions.
                if (entry is JObject page && J.Num(page, "w") is { } w && J.Num(page, "h") is { } h)
                {
                    var sheet = J.Str(page, "sheet");
                    // An empty sheet reads as null, which ToJson leaves out.
                    states.Add(new SavedPage(w, h, string.IsNullOrEmpty(sheet) ? null : sheet));
                }
                else states.Add(new SavedPage(0, 0, null));
            }
            // When a key appears twice, the last entry wins.
            state._resolved[(string)item["key"]!] = new SavedResolution(PublishLog.NormalizeId(J.Str(item, "id")), states);
        }
    }
}
