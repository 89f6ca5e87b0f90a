using System;
using System.Collections.Generic;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Pulling
{
    /// <summary>
    /// One sheet's answer: the inventory and the marks read back for a sheet
    /// of a link.
    /// </summary>
    public sealed class SheetReading
    {
        public SheetReading(string link, string sheet)
        {
            Link = link;
            Sheet = sheet;
        }

        public string Link { get; }
        public string Sheet { get; }
        public List<InvEntry> Inventory { get; } = new List<InvEntry>();
        public List<Mark> Marks { get; } = new List<Mark>();

        /// <summary>
        /// Names from the inventory and the marks in one set; a name in both counts once. Ordinal
        /// comparison keeps names that differ only in case apart.
        /// </summary>
        public HashSet<string> Nms()
        {
            var nms = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in Inventory)
                nms.Add(entry.Nm);
            foreach (var mark in Marks)
                nms.Add(mark.Nm);
            return nms;
        }
    }
}
