using System;
using System.Collections.Generic;

namespace RibbonLink.Core.Views;

/// <summary>The views a markup can be drawn in, by what Revit calls them (a view whose kind this program has no answer for is left out).</summary>
public static class ViewKinds
{
    /// <summary>
    /// Ordinal comparison means a view type must match one of these names exactly, case included.
    /// </summary>
    private static readonly HashSet<string> Names = new(StringComparer.Ordinal)
    {
        "FloorPlan", "CeilingPlan", "AreaPlan", "EngineeringPlan",
        "Section", "Elevation", "Detail", "DraftingView",
    };

    /// <summary>Whether a view of this kind can be made the place a markup is copied into.</summary>
    public static bool Qualifies(string? viewType) => viewType != null && Names.Contains(viewType);
}
