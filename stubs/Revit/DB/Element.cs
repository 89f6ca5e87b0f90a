// Stand-in for the Revit API (Autodesk.Revit.DB): the element, moving it, and its parameters. Every element
// keeps its state in one JSON object, so a model is saved, loaded and rolled back as plain data.
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        internal Document Doc;
        internal JObject Data = new JObject();
        internal bool Alive = true;

        public ElementId Id { get; internal set; }
        public string UniqueId => (string)Data["uid"];
        public Document Document => Doc;
        public bool IsValidObject => Alive && Doc.IsValidObject;

        public virtual string Name
        {
            get => Str("name") ?? string.Empty;
            set => Put("name", value);
        }

        public Category Category => Doc.CategoryOf(Num("category") is double c ? (long)c : (long?)null);
        public ElementId OwnerViewId => IdAt("owner_view");
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public bool Pinned { get => Bool("pinned"); set => Put("pinned", value); }

        public ElementId GetTypeId() => IdAt("type");
        public void ChangeTypeId(ElementId typeId) => Put("type", typeId.Value);

        public Parameter get_Parameter(BuiltInParameter parameter) => new Parameter(this, parameter.ToString());
        public Parameter LookupParameter(string name) => new Parameter(this, name);

        public Entity GetEntity(Schema schema)
        {
            var stored = (Data["entities"] as JObject)?[schema.GUID.ToString()] as JObject;
            return stored == null ? new Entity() : new Entity(schema, stored);
        }

        public void SetEntity(Entity entity)
        {
            if (!entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
            var entities = Data["entities"] as JObject ?? new JObject();
            entities[entity.Schema.GUID.ToString()] = entity.Values.DeepClone();
            Put("entities", entities);
        }

        public bool DeleteEntity(Schema schema)
        {
            if (!(Data["entities"] is JObject entities) || !entities.ContainsKey(schema.GUID.ToString())) return false;
            var kept = (JObject)entities.DeepClone();
            kept.Remove(schema.GUID.ToString());
            Put("entities", kept);
            return true;
        }

        public IList<Guid> GetEntitySchemaGuids() =>
            (Data["entities"] as JObject)?.Properties().Select(p => Guid.Parse(p.Name)).ToList() ?? new List<Guid>();

        /// <summary>The box around what the element draws, in model (or sheet) coordinates.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.Around(Points());

        public bool IsHidden(View view) => view.IsElementHidden(Id);

        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Doc.Dependents(this).Where(e => filter == null || filter.PassesFilter(e)).Select(e => e.Id).ToList();

        /// <summary>The points that bound what the element draws.</summary>
        internal virtual IEnumerable<XYZ> Points() => Enumerable.Empty<XYZ>();

        /// <summary>Moves what the element draws; nothing for elements that draw nothing.</summary>
        internal virtual void Move(XYZ by) { }

        /// <summary>Whether deleting <paramref name="other"/> takes this element with it.</summary>
        internal virtual bool DependsOn(Element other) =>
            OwnerViewId == other.Id || GetTypeId() == other.Id;

        // ---- the state, read and written ---------------------------------------------------

        internal string Str(string key) => Data[key] is JValue v && v.Type != JTokenType.Null ? (string)v : null;
        internal double? Num(string key) => Data[key] is JValue v && v.Type != JTokenType.Null ? (double)v : null;
        internal bool Bool(string key) => Data[key] is JValue v && v.Type == JTokenType.Boolean && (bool)v;
        internal XYZ XyzAt(string key) => Data[key] is JArray a ? Model.Xyz(a) : null;
        internal ElementId IdAt(string key) => Num(key) is double d ? new ElementId((long)d) : ElementId.InvalidElementId;

        /// <summary>Writes one value; only inside a transaction, as in Revit.</summary>
        internal void Put(string key, JToken value)
        {
            Doc.Modifying();
            Data[key] = value ?? JValue.CreateNull();
        }

        internal void Put(string key, XYZ p) => Put(key, Model.Json(p));
        internal void Put(string key, ElementId id) => Put(key, id == null ? null : new JValue(id.Value));
    }

    /// <summary>Moving elements, as the Move tool does.</summary>
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document doc, ElementId id, XYZ translation) => MoveElements(doc, new[] { id }, translation);

        public static void MoveElements(Document doc, ICollection<ElementId> ids, XYZ translation)
        {
            doc.Modifying();
            foreach (var id in ids) (doc.GetElement(id) ?? throw new Exceptions.ArgumentException("The element does not exist: " + id)).Move(translation);
        }
    }

    public class Parameter
    {
        private readonly Element _element;
        private readonly string _name;

        internal Parameter(Element element, string name) { _element = element; _name = name; }

        private JToken Value => (_element.Data["params"] as JObject)?[_name];

        public bool HasValue => Value != null && Value.Type != JTokenType.Null;
        public bool IsReadOnly => false;

        public StorageType StorageType => Value?.Type switch
        {
            JTokenType.Integer => StorageType.Integer,
            JTokenType.Float => StorageType.Double,
            JTokenType.String => StorageType.String,
            _ => StorageType.None,
        };

        public string AsString() => HasValue ? (string)Value : null;
        public int AsInteger() => HasValue ? (int)Value : 0;
        public double AsDouble() => HasValue ? (double)Value : 0;
        public ElementId AsElementId() => HasValue ? new ElementId((long)Value) : ElementId.InvalidElementId;
        public string AsValueString() => HasValue ? Value.ToString() : null;

        public bool Set(string value) => Write(value);
        public bool Set(int value) => Write(value);
        public bool Set(double value) => Write(value);
        public bool Set(ElementId value) => Write(value.Value);

        private bool Write(JToken value)
        {
            var all = (_element.Data["params"] as JObject)?.DeepClone() as JObject ?? new JObject();
            all[_name] = value;
            _element.Put("params", all);
            return true;
        }
    }
}
