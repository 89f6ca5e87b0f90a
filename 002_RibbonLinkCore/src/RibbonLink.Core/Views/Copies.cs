using System.Collections.Generic;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Views
{
    /// <summary>Where one copy sits: an element id, the view it is in, and which part of it.</summary>
    public readonly record struct CopyRef(long Id, string View, int Part);

    /// <summary>The copies of one mark (sheet <paramref name="Sheet"/>, mark name <paramref name="Nm"/>).</summary>
    public readonly record struct CopyGroup(string Sheet, string Nm, IReadOnlyList<CopyRef> Refs);
}
