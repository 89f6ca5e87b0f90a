// Stand-in for the Revit API (Autodesk.Revit.DB.ExtensibleStorage): schemas, kept for the session
// as Revit keeps them, and entities of simple fields stored on an element.
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public sealed class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();

        internal Schema(Guid guid, string name, Dictionary<string, Type> fields)
        {
            GUID = guid; SchemaName = name; Fields = fields;
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        internal Dictionary<string, Type> Fields { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (Registered) return Registered.TryGetValue(guid, out var s) ? s : null;
        }

        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID)) throw new Exceptions.ArgumentException("A schema with this GUID exists.");
                return Registered[schema.GUID] = schema;
            }
        }
    }

    public sealed class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly Dictionary<string, Type> _fields = new Dictionary<string, Type>();
        private string _name;

        public SchemaBuilder(Guid guid) { _guid = guid; }

        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        public SchemaBuilder SetDocumentation(string text) => this;
        public SchemaBuilder SetVendorId(string vendor) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;

        public FieldBuilder AddSimpleField(string name, Type type)
        {
            if (type != typeof(string) && type != typeof(int) && type != typeof(bool) && type != typeof(double))
                throw new Exceptions.ArgumentException("The field type is not supported here: " + type);
            _fields.Add(name, type);
            return new FieldBuilder();
        }

        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _fields));
    }

    public sealed class FieldBuilder { }

    public sealed class Entity
    {
        public Entity() { }

        public Entity(Schema schema) : this(schema, new JObject()) { }

        internal Entity(Schema schema, JObject values) { Schema = schema; Values = (JObject)values.DeepClone(); }

        public Schema Schema { get; }
        internal JObject Values { get; }

        public bool IsValid() => Schema != null;

        public T Get<T>(string field)
        {
            Check(field, typeof(T));
            var value = Values[field];
            return value == null || value.Type == JTokenType.Null ? default : value.ToObject<T>();
        }

        public void Set<T>(string field, T value)
        {
            Check(field, typeof(T));
            Values[field] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        private void Check(string field, Type type)
        {
            if (Schema == null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
            if (!Schema.Fields.TryGetValue(field, out var declared)) throw new Exceptions.ArgumentException("No field " + field);
            if (declared != type) throw new Exceptions.ArgumentException($"The field {field} holds {declared.Name}, not {type.Name}");
        }
    }
}
