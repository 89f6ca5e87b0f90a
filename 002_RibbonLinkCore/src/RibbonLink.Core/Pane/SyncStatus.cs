using System;
using System.Collections.Generic;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Pane;

/// <summary>What Red Ribbon said about the last send, kept by sheet and name.</summary>
public sealed class SyncStatus
{
    private readonly Dictionary<string, string> _reasons =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Successes are cleared first, so a name in both lists keeps its failure reason.
    /// </summary>
    public void Record(string sheet, IEnumerable<string> ok, IEnumerable<Failure> failed)
    {
        foreach (var nm in ok)
            _reasons.Remove(Key(sheet, nm));
        foreach (var f in failed)
            _reasons[Key(sheet, f.Nm)] = f.Reason;
    }

    /// <summary>Drops the reason kept for a name on a sheet.</summary>
    public void Forget(string sheet, string nm) => _reasons.Remove(Key(sheet, nm));

    public string Reason(string sheet, string nm) =>
        _reasons.TryGetValue(Key(sheet, nm), out var r) ? r : null;

    /// <summary>
    /// The control-character separator keeps "a"+"bc" and "ab"+"c" as different keys.
    /// </summary>
    private static string Key(string sheet, string nm) => sheet + "\u0001" + nm;
}
