namespace RibbonLink.Core.Pulling;

using RibbonLink.Core.Protocol;

/// <summary>
/// Where a drawing's markups come from, beyond the PDF itself which the Bluebeam plugin has always refreshed.
/// A set is not the PDF's own: it is <c>&lt;pdf folder&gt;\RevitInbox\&lt;pdf name&gt; &lt;stamp&gt;.bax</c>, and sets accumulate — each one is its own source.
/// </summary>
public static class PullSources
{
    /// <summary>The plugin's folder, in the same folder as the PDF.</summary>
    public const string InboxFolder = "RevitInbox";

    public static string KeyOf(string pdf, string? markups = null) =>
        markups is null ? Clean(pdf) : $"{Clean(pdf)}|{Clean(markups)}";

    /// <summary>
    /// This cuts at the first '|', so the pipe that KeyOf adds splits the PDF path from the markups
    /// path.
    /// </summary>
    public static string PdfOf(string key) =>
        key.IndexOf('|') is var cut and >= 0 ? key.Substring(0, cut) : key;

    /// <summary>
    /// Keys and lookups go through this, so "C:/a/x.pdf" and " C:\a\x.pdf" give the same key.
    /// </summary>
    private static string Clean(string path) => path.Trim().Replace('/', '\\');

    /// <summary>Every PDF that could carry markups: published drawings and PDFs sitting in review folders.</summary>
    public static IReadOnlyList<PullSource> Discover(IEnumerable<string> publishedPdfs, IEnumerable<string> reviewFolders, IFiles files)
    {
        // Keyed by the cleaned path, so the same PDF listed twice becomes one source; a
        // review-folder listing replaces the published spelling. Sorting keeps the order of
        // sources stable between runs.
        var pdfs = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Published paths must exist on disk. Review-folder entries come from the folder listing
        // itself.
        foreach (var pdf in publishedPdfs.Where(p => !string.IsNullOrWhiteSpace(p) && IsPdf(p) && files.FileExists(p))) pdfs[Clean(pdf)] = pdf;
        foreach (var folder in reviewFolders.Where(f => !string.IsNullOrWhiteSpace(f)))
            foreach (var file in files.Files(folder).Where(IsPdf)) pdfs[Clean(file)] = file;

        var sources = new List<PullSource>();
        foreach (var pdf in pdfs.Values)
        {
            sources.Add(new PullSource(KeyOf(pdf), pdf, null));
            sources.AddRange(Inbox(pdf, files, pdfs.Values));
        }
        return sources;
    }

    public static bool IsPdf(string path) =>
        path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !WinPath.GetFileName(path).StartsWith("~", StringComparison.Ordinal);

    /// <summary>Only this drawing's sets: another drawing's name can be this one's with a suffix, and counting those would pull the wrong markups.</summary>
    public static IReadOnlyList<PullSource> Inbox(string pdf, IFiles files, IEnumerable<string> allPdfs)
    {
        var sources = new List<PullSource>();
        var folder = WinPath.GetDirectoryName(pdf) ?? string.Empty;
        var inbox = WinPath.Combine(folder, InboxFolder);
        if (!files.DirectoryExists(inbox)) return sources;

        var stem = WinPath.GetFileNameWithoutExtension(pdf);
        var siblings = new List<string>();
        foreach (var sibling in allPdfs)
        {
            var name = WinPath.GetFileNameWithoutExtension(sibling);
            // Only longer names in the same folder can steal a set. With PDFs "A" and "A-1", "A-1
            // x.bax" matches both, but it belongs only to "A-1".
            if (name.Length > stem.Length && string.Equals(WinPath.GetDirectoryName(sibling) ?? string.Empty, folder, StringComparison.OrdinalIgnoreCase))
                siblings.Add(name);
        }

        // The sets are sorted so that a drawing's sets come out in the same order every time.
        foreach (var markups in files.Files(inbox).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            if (InboxNames.Matches(stem, WinPath.GetFileName(markups))
                && !siblings.Any(other => InboxNames.Matches(other, WinPath.GetFileName(markups))))
                sources.Add(new PullSource(KeyOf(pdf, markups), pdf, markups));
        return sources;
    }

    /// <summary>Keys whose drawing is still listed, as a published PDF or in a review folder; the rest drop from state.</summary>
    public static IReadOnlyList<string> StillListed(IEnumerable<string> keys, IEnumerable<string> published, IEnumerable<string> reviewFolders)
    {
        var drawings = new HashSet<string>(published.Select(Clean), StringComparer.OrdinalIgnoreCase);
        // Trailing backslashes are trimmed on both sides, so "C:\R\" and "C:\R" count as the same
        // folder.
        var folders = new HashSet<string>(reviewFolders.Select(f => Clean(f).TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>();
        foreach (var key in keys)
        {
            var pdf = PdfOf(key);
            var folder = (WinPath.GetDirectoryName(pdf) ?? string.Empty).TrimEnd('\\');
            // A key stays if its PDF is published or if its folder is a review folder, even when
            // the file itself is gone.
            if (drawings.Contains(pdf) || folders.Contains(folder)) kept.Add(key);
        }
        return kept;
    }

    /// <summary>Every folder pull watching could possibly want — drawing folders, their inboxes, and watched-file folders.</summary>
    public static IReadOnlyList<string> Folders(IEnumerable<PullSource> sources)
    {
        var folders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            if (WinPath.GetDirectoryName(source.Watched) is { Length: > 0 } watched) folders.Add(watched);
            var dir = WinPath.GetDirectoryName(source.Pdf);
            if (string.IsNullOrEmpty(dir)) continue;
            folders.Add(dir);
            // The inbox is added whether or not it exists yet, so the folder for sets that arrive
            // later is still in the list.
            folders.Add(WinPath.Combine(dir, InboxFolder));
        }
        return folders.ToList();
    }

    /// <summary>Identity and age of what a source points at now; tied to the PDF too, so republishing rebuilds the overlays as well as the markups.</summary>
    public static string? Signature(PullSource source, IFiles files)
    {
        var watched = files.Stamp(source.Watched);
        if (watched is null) return null;
        if (!source.IsInbox) return watched.ToString();
        var pdf = files.Stamp(source.Pdf);
        // A missing PDF makes the whole signature null. NeedsPull then reports a pull rather than
        // a match.
        return pdf is null ? null : $"{watched}+{pdf}";
    }
}

/// <summary>The files a pull looks at.</summary>
public interface IFiles
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    IReadOnlyList<string> Files(string folder);
    FileStamp? Stamp(string path);
}
