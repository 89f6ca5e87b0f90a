namespace RibbonLink.Core.Pulling;

/// <summary>
/// The links seen on the current relay connection; a link is live only while the connection is up and the link has been seen.
/// Handlers can overlap, so the set is read and written under one lock.
/// </summary>
public sealed class LiveLinks
{
    private readonly object _gate = new();
    /// <summary>
    /// Links compare case-insensitively, so "Abc" and "abc" count as one link.
    /// </summary>
    private readonly HashSet<string> _links = new(StringComparer.OrdinalIgnoreCase);

    public void Seen(string link)
    {
        lock (_gate) _links.Add(link);
    }

    public void Reset()
    {
        lock (_gate) _links.Clear();
    }

    public bool IsLive(string link, bool connected)
    {
        // While disconnected, every link reads as not live even if it is still in the set. Reset
        // empties the set so the next connection starts fresh.
        lock (_gate) return connected && _links.Contains(link);
    }
}
