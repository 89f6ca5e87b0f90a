using System;
using System.Collections.Generic;

namespace RibbonLink.Core.Views;

/// <summary>The names of the settings, as they are kept in the settings JSON.</summary>
public static class ViewModes
{
    /// <summary>Every setting, off to fullest.</summary>
    public static readonly IReadOnlyList<ViewCopyMode> All = [ViewCopyMode.Off, ViewCopyMode.Views, ViewCopyMode.ViewsAnd3D];

    /// <summary>The setting's word in the settings file.</summary>
    public static string Name(this ViewCopyMode mode) => mode switch
    {
        ViewCopyMode.ViewsAnd3D => "views_3d",
        ViewCopyMode.Views => "views",
        _ => "off",
    };

    /// <summary>The setting a settings file names, or nothing for a name this program does not know.</summary>
    public static ViewCopyMode? FromName(string? name)
    {
        foreach (ViewCopyMode m in All)
            if (string.Equals(m.Name(), name?.Trim(), StringComparison.OrdinalIgnoreCase))
                return m;
        return null;
    }

    /// <summary>Whether the mode draws anything in the views at all.</summary>
    public static bool InViews(this ViewCopyMode mode) => mode != ViewCopyMode.Off;

    /// <summary>Whether the copies show in 3D.</summary>
    public static bool In3D(this ViewCopyMode mode) => mode == ViewCopyMode.ViewsAnd3D;
}

/// <summary>Where a model's markups are copied: nowhere, into the views on its sheets, or there and in 3D too.</summary>
public enum ViewCopyMode { Off, Views, ViewsAnd3D }
