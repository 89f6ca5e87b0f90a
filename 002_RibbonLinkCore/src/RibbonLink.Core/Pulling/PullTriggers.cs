namespace RibbonLink.Core.Pulling;

using RibbonLink.Core.Watching;

/// <summary>
/// When a pull happens: the Bluebeam plugin rewrites the set when a sheet is saved, which can be many writes in a row.
/// Filesystem events and the fallback timer feed the same quiet window, and the clock lives here so it can be tested.
/// </summary>
public sealed class PullTriggers
{
    public const long DefaultQuietMs = 3_000;
    /// <summary>The fallback interval at which pull is reconciled.</summary>
    public const long PollEveryMs = 120_000;

    private readonly object _gate = new();
    private readonly Debounce<string> _quiet = new();
    private readonly Dictionary<string, string> _seen = new(StringComparer.OrdinalIgnoreCase);

    public PullTriggers(long quietMs = DefaultQuietMs) =>
        QuietMs = quietMs;

    public long QuietMs { get; }

    public void Touch(string sourceKey, long nowMs)
    {
        lock (_gate) _quiet.Touch(sourceKey, nowMs);
    }

    /// <summary>Sources whose markups have not changed for a full window; each is pulled once.</summary>
    public IReadOnlyList<string> TakeDue(long nowMs)
    {
        // Each key returned here leaves the window, so a burst yields one pull.
        lock (_gate) return _quiet.TakeDue(nowMs, QuietMs);
    }

    public long? NextDueIn(long nowMs)
    {
        lock (_gate) return _quiet.NextDueIn(nowMs, QuietMs);
    }

    /// <summary>True while a source is still inside its write burst: every stat of it is a view that can be half-written, and the change handler has its next pass booked for exactly that.</summary>
    public bool Waiting(string sourceKey)
    {
        lock (_gate) return _quiet.Contains(sourceKey);
    }

    /// <summary>Records what is on disk now, whether or not it was imported: a pull of nothing is an answer, not a failure to retry.</summary>
    public void Seen(string sourceKey, string signature)
    {
        lock (_gate) _seen[sourceKey] = signature;
    }

    /// <summary>A pull that could not complete is forgotten from the signature, so the next poll tries it again.</summary>
    public void Retry(string sourceKey)
    {
        // Any signature other than "retry" differs from this mark, so the next check of the source
        // reports a pull.
        lock (_gate) _seen[sourceKey] = "retry";
    }

    public void Forget(string sourceKey)
    {
        lock (_gate)
        {
            _seen.Remove(sourceKey);
            // Both the recorded signature and any pending window go, so a dropped source is
            // neither polled nor taken as due.
            _quiet.Remove(sourceKey);
        }
    }

    /// <summary>
    /// True when the recorded mark no longer matches what is seen — a different one, none recorded,
    /// or no readable signature now.
    /// </summary>
    public bool NeedsPull(string sourceKey, string? signature)
    {
        // A null signature always needs a pull, even right after a Seen.
        lock (_gate) return signature is null || !_seen.TryGetValue(sourceKey, out var known) || known != signature;
    }

    /// <summary>
    /// Sources to reread because a polled folder changed now. One that has never been answered for is left alone: the window opened after Pull already read every source,
    /// so anything unknown is one a change event has not yet introduced.
    /// </summary>
    public IReadOnlyList<string> Poll(IEnumerable<PollItem> items, long nowMs)
    {
        var pull = new List<string>();
        foreach (var (sourceKey, touchKey, signature) in items)
        {
            bool known;
            lock (_gate) known = _seen.ContainsKey(sourceKey);
            // A key that was never recorded is skipped here, even though NeedsPull would report
            // true for it.
            if (!known || !NeedsPull(sourceKey, signature)) continue;
            // The touch goes to the window key, which can differ from the source key, so several
            // sources can share one quiet window.
            Touch(touchKey, nowMs);
            pull.Add(sourceKey);
        }
        return pull;
    }
}

/// <summary>One polled source as the polling decision sees it: the source, the window it is debounced under, and what is on disk.</summary>
public readonly record struct PollItem(string SourceKey, string TouchKey, string? Signature);
