using System;

namespace RibbonLink.Core.Storage
{
    /// <summary>
    /// Link names of marks that a Revit session owns: such a name bears the
    /// Revit mark id behind <see cref="Prefix"/>.
    /// </summary>
    public static class RvtMarks
    {
        /// <summary>A link name bearing a Revit mark id.</summary>
        public const string Prefix = "rvt-";

        /// <summary>Whether the link name is one a Revit session owns.</summary>
        public static bool IsRevitOwned(string nm) =>
            nm.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>Metadata only when the elements exist and the mark is
        ///  Revit-owned; a rebuild otherwise.</summary>
        public static UpsertPlan PlanUpsert(string nm, bool elementsExist) =>
            !elementsExist || !IsRevitOwned(nm) ? UpsertPlan.Rebuild : UpsertPlan.MetaOnly;

        /// <summary>Whether a mark may be deleted once no read-back keeps it:
        ///  only a mark that no Revit session owns and that was not edited
        ///  in Revit.</summary>
        public static bool DeletableWhenGone(string nm, bool editedInRevit) =>
            !IsRevitOwned(nm) && !editedInRevit;
    }

    /// <summary>What an upsert does: draw the mark again, or only rewrite its tag.</summary>
    public enum UpsertPlan { Rebuild, MetaOnly }
}
