/*
 * Immutable records for a leftover item with an optional box, and an action applied to an item by
 * id.
 */
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Auto;

public sealed record AutoLeftover(string Kind, string Category, long Id, Rect? Box);

public sealed record AutoClearAction(string Kind, long Id, string Action, string Note);
