namespace RibbonLink.Core.Storage;

/// <summary>A drawn element's mark — the reverse edge from element to mark.</summary>
public readonly record struct ElementOwner(string Sheet, string Nm);
