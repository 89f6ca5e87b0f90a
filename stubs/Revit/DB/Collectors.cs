// Stand-in for the Revit API (Autodesk.Revit.DB): element collectors and the filters the callers pass.
namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        public override bool PassesFilter(Element element) => _type.IsInstanceOfType(element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _category;
        public ElementCategoryFilter(BuiltInCategory category) { _category = category; }
        public override bool PassesFilter(Element element) => (long?)element.Num("category") == (long)_category;
    }

    public class ElementOwnerViewFilter : ElementFilter
    {
        private readonly ElementId _view;
        public ElementOwnerViewFilter(ElementId view) { _view = view; }
        public override bool PassesFilter(Element element) => element.OwnerViewId == _view;
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool _inverted;
        public ElementIsElementTypeFilter(bool inverted = false) { _inverted = inverted; }
        public override bool PassesFilter(Element element) => element is ElementType != _inverted;
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter[] _filters;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { _filters = new[] { a, b }; }
        public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToArray(); }
        public override bool PassesFilter(Element element) => _filters.Any(f => f.PassesFilter(element));
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly ElementFilter[] _filters;
        public LogicalAndFilter(ElementFilter a, ElementFilter b) { _filters = new[] { a, b }; }
        public override bool PassesFilter(Element element) => _filters.All(f => f.PassesFilter(element));
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document doc) { _elements = doc.All.ToList(); }

        /// <summary>What a view shows: the elements drawn in it.</summary>
        public FilteredElementCollector(Document doc, ElementId viewId) { _elements = doc.All.Where(e => e.OwnerViewId == viewId).ToList(); }

        public FilteredElementCollector(Document doc, ICollection<ElementId> ids) { _elements = ids.Select(doc.GetElement).Where(e => e != null).ToList(); }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OwnedByView(ElementId viewId) => WherePasses(new ElementOwnerViewFilter(viewId));
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));
        public FilteredElementCollector WhereElementIsElementType() => WherePasses(new ElementIsElementTypeFilter());

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _elements = _elements.Where(filter.PassesFilter).ToList();
            return this;
        }

        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
        public IList<Element> ToElements() => _elements.ToList();
        public Element FirstElement() => _elements.FirstOrDefault();
        public int GetElementCount() => _elements.Count();
        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid _schema;
        public ExtensibleStorageFilter(Guid schema) { _schema = schema; }
        public override bool PassesFilter(Element element) => element.GetEntitySchemaGuids().Contains(_schema);
    }
}
