// Stand-in for Revit's extensible storage (Autodesk.Revit.DB.ExtensibleStorage): Revit is a CAD host
// that can't run here. Schemas live for the session; entities are kept on elements and undone
// with the transaction that stored them.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> schemas = new();
        internal Schema(Guid guid) { GUID = guid; }
        public Guid GUID { get; }
        public static Schema Lookup(Guid guid) => schemas.TryGetValue(guid, out var schema) ? schema : null;
        internal static Schema Register(Schema schema) => schemas[schema.GUID] = schema;
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public void SetSchemaName(string schemaName) { }
        public void SetVendorId(string vendorId) { }
        public void AddMapField(string fieldName, Type keyType, Type valueType) { }
        public Schema Finish() => Schema.Register(new Schema(guid));
    }

    public class Entity
    {
        private readonly Dictionary<string, object> fields = new();
        public Entity() { }
        public Entity(Schema schema) { SchemaGuid = schema.GUID; }
        internal Entity(Guid schemaGuid) { SchemaGuid = schemaGuid; }
        internal Guid SchemaGuid { get; }
        public bool IsValid() => SchemaGuid != Guid.Empty;

        /// <summary>A map field comes back as a copy; an unset one as an empty map.</summary>
        public T Get<T>(string fieldName)
        {
            if (!IsValid()) throw new InvalidOperationException("The entity is not valid.");
            fields.TryGetValue(fieldName, out var value);
            if (typeof(T) == typeof(IDictionary<string, string>))
                return (T)(object)(value is IDictionary<string, string> map ? new Dictionary<string, string>(map) : new Dictionary<string, string>());
            return (T)value;
        }

        public void Set<T>(string fieldName, T value)
        {
            if (!IsValid()) throw new InvalidOperationException("The entity is not valid.");
            fields[fieldName] = value is IDictionary<string, string> map ? new Dictionary<string, string>(map) : value;
        }

        internal Entity Copy()
        {
            var copy = new Entity(SchemaGuid);
            foreach (var field in fields) copy.Set(field.Key, field.Value);
            return copy;
        }
    }
}
