using Autodesk.Revit.DB;
using RibbonLink.Core.Protocol;
using RibbonLink.Storage;

namespace RibbonLink.Identity
{
    /// <summary>
    /// A model a request acts on, with what was read about it and its link record.
    /// </summary>
    internal class ModelTarget
    {
        /// <summary>
        /// The fields are stored exactly as given and are never read again from the document.
        /// </summary>
        public ModelTarget(Document doc, ModelInfo info, LinkRecord record)
        {
            Doc = doc;
            Info = info;
            Record = record;
        }

        public Document Doc { get; }
        public ModelInfo Info { get; }
        public LinkRecord Record { get; }
    }

    /// <summary>
    /// A sheet a markup request may publish onto, in its model.
    /// </summary>
    internal sealed class Target : ModelTarget
    {
        /// <summary>
        /// A Target adds only the sheet. The model, its info and its link record come through the
        /// base unchanged.
        /// </summary>
        public Target(Document doc, ViewSheet sheet, ModelInfo info, LinkRecord record) : base(doc, info, record) => Sheet = sheet;
        public ViewSheet Sheet { get; }
    }
}
