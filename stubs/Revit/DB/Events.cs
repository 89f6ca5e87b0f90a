// Stand-in for the Revit API (Autodesk.Revit.DB.Events): what a committed or undone transaction changed.
namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation { TransactionCommitted, TransactionUndone, TransactionRedone, TransactionGroupRolledBack }

    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _doc;
        private readonly IList<string> _names;
        private readonly List<long> _added, _modified, _deleted;

        internal DocumentChangedEventArgs(Document doc, UndoOperation operation, IList<string> names,
            List<long> added, List<long> modified, List<long> deleted)
        {
            _doc = doc; Operation = operation; _names = names; _added = added; _modified = modified; _deleted = deleted;
        }

        internal bool Any => _added.Count + _modified.Count + _deleted.Count > 0;

        public UndoOperation Operation { get; }
        public Document GetDocument() => _doc;
        public ICollection<string> GetTransactionNames() => _names;
        public ICollection<ElementId> GetAddedElementIds() => Ids(_added);
        public ICollection<ElementId> GetModifiedElementIds() => Ids(_modified);
        public ICollection<ElementId> GetDeletedElementIds() => Ids(_deleted);

        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) =>
            _added.Select(id => _doc.GetElement(new ElementId(id))).Where(e => e != null && filter.PassesFilter(e)).Select(e => e.Id).ToList();

        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) =>
            _modified.Select(id => _doc.GetElement(new ElementId(id))).Where(e => e != null && filter.PassesFilter(e)).Select(e => e.Id).ToList();

        private static ICollection<ElementId> Ids(IEnumerable<long> ids) => ids.Select(id => new ElementId(id)).ToList();
    }
}
