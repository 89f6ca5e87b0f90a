using System.Collections.Generic;
using RibbonLink.Core.Clouds;

namespace RibbonLink.Core.Views;

/// <summary>The rendering of one markup as seen through one view: the view's region, the model units per sheet unit, the markup's own primitives carried onto it, and the prims that could not be (with why).</summary>
public sealed record ViewCopyPlan(ViewRegion Region, double ModelPerSheet, IReadOnlyList<PlannedPrim> Prims, IReadOnlyList<string> Skipped);
