using System;
using System.Collections.Generic;
using RibbonLink.Core.Geometry;
using Newtonsoft.Json;

namespace RibbonLink.Core.Auto
{
    /// <summary>A copied view and the sheet it belongs to.</summary>
    public sealed record AutoCopyRow(string Nm, string View, string ViewUid, string ViewType,
                                     string Sheet, string SheetUid, int Elements, IReadOnlyList<string> Kinds);

    /// <summary>A sheet entry with a reason and an optional extent.</summary>
    public sealed record AutoSheetOnlyRow(string Nm, string Sheet, string SheetUid, string Reason, Rect? Extent);

    /// <summary>A view's region, by index, with its box.</summary>
    public sealed record AutoRegionRow(string View, string ViewType, int Index, Rect Box);

    /// <summary>A sheet by number and id, with its regions.</summary>
    public sealed record AutoCopySheet(string Number, string Uid, IReadOnlyList<AutoRegionRow> Regions);

    /// <summary>A view by name, type and id.</summary>
    public sealed record AutoViewRef(string Name, string Type, string Uid);

    /// <summary>
    /// A plain tally of overlay calls.
    /// </summary>
    public sealed class AutoOverlayCalls
    {
        /// <summary>
        /// Every count starts at zero and is set from outside. The class itself never increments
        /// anything.
        /// </summary>
        public int CanExecute { get; set; }
        public int CanExecuteTrue { get; set; }
        public int GetBoundingBox { get; set; }
        public int RenderScene { get; set; }
        public int Flushed { get; set; }
        public int Skipped { get; set; }
        public int Buffers { get; set; }

        /// <summary>
        /// MemberwiseClone is a shallow copy. The copy is independent only while every member stays
        /// a value type like these ints.
        /// </summary>
        public AutoOverlayCalls Copy() => (AutoOverlayCalls)MemberwiseClone();
    }
}
