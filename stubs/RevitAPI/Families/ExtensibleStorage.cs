// Stand-in for Revit's API, written from the add-in's calls: extensible storage. A DataStorage
// element keeps its entities (with their schema) in the model file; opening the model loads
// their schemas into the session, as Revit does.
using System.Globalization;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum ContainerType { Simple = 0, Array = 1, Map = 2 }

    /// <summary>Stored definition of a schema and of its fields (stand-in).</summary>
    internal partial class SchemaData
    {
        public Guid guid;
        public string name;
        public List<FieldData> fields = new();
    }

    internal partial class FieldData
    {
        public string name;
        public ContainerType container;
        /// <summary>.NET type names, e.g. System.String.</summary>
        public string valueType, keyType;
    }

    /// <summary>Stored values of one entity: simple fields as invariant text, maps as text to text.</summary>
    internal partial class EntityData
    {
        public SchemaData schema;
        public Dictionary<string, string> values = new();
        public Dictionary<string, Dictionary<string, string>> maps = new();
    }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> session = new();
        internal readonly SchemaData data;
        private Schema(SchemaData data) { this.data = data; }

        public string SchemaName => data.name;
        public Guid GUID => data.guid;
        public IList<Field> ListFields() => data.fields.Select(f => new Field(f)).ToList();
        /// <summary>The schemas loaded in this session.</summary>
        public static IList<Schema> ListSchemas() { lock (session) return session.Values.ToList(); }
        internal static void Load(SchemaData data) { lock (session) session.TryAdd(data.guid, new Schema(data)); }
    }

    public partial class Field
    {
        internal readonly FieldData data;
        internal Field(FieldData data) { this.data = data; }
        public string FieldName => data.name;
        public ContainerType ContainerType => data.container;
        public Type ValueType => Type.GetType(data.valueType);
        public Type KeyType => data.keyType == null ? null : Type.GetType(data.keyType);
    }

    public partial class Entity
    {
        private readonly EntityData data;
        internal Entity(EntityData data) { this.data = data; }
        public bool IsValid() => data != null;

        public T Get<T>(Field field)
        {
            if (data == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            if (field.ContainerType == ContainerType.Map)
            {
                if (!typeof(T).IsAssignableFrom(typeof(Dictionary<string, string>))) throw new Autodesk.Revit.Exceptions.ArgumentException($"Field '{field.FieldName}' is a map; T does not match.");
                return (T)(object)new Dictionary<string, string>(data.maps.GetValueOrDefault(field.FieldName) ?? new());
            }
            if (typeof(T) != field.ValueType) throw new Autodesk.Revit.Exceptions.ArgumentException($"Field '{field.FieldName}' holds {field.ValueType?.Name}, not {typeof(T).Name}.");
            return data.values.TryGetValue(field.FieldName, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : default;
        }
    }

    public partial class DataStorage : Element
    {
        internal List<EntityData> entities = new();
        internal override void AfterLoad() { foreach (var e in entities) Schema.Load(e.schema); }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>The element's entity of the schema; not valid when it has none.</summary>
        public Entity GetEntity(Schema schema)
            => new((this as DataStorage)?.entities.FirstOrDefault(e => e.schema.guid == schema.GUID));
    }
}
