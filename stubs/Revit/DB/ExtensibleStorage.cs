// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): not the real Revit. Schemas live for the
// session; an entity is a copy of named values kept on an element.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public partial class Field
    {
        internal Field(string name, Type type) { FieldName = name; ValueType = type; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public partial class FieldBuilder
    {
        internal readonly Field Field;
        internal FieldBuilder(Field f) { Field = f; }
        /// <summary>
        /// The documentation text is ignored in this stub, whereas Revit keeps it on the field.
        /// </summary>
        public FieldBuilder SetDocumentation(string documentation) => this;
    }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> schemas = new Dictionary<Guid, Schema>();
        internal readonly List<Field> Fields = new List<Field>();

        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }
        /// <summary>
        /// This stub always reports true, whereas in Revit a schema object can become invalid.
        /// </summary>
        public bool IsValidObject => true;

        public static Schema Lookup(Guid guid)
        {
            lock (schemas) return schemas.TryGetValue(guid, out Schema s) ? s : null;
        }

        public Field GetField(string fieldName) => Fields.FirstOrDefault(f => f.FieldName == fieldName);

        internal static Schema Register(Schema s)
        {
            lock (schemas)
            {
                if (schemas.ContainsKey(s.GUID)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema of that GUID exists already.");
                schemas[s.GUID] = s;
                return s;
            }
        }
    }

    public partial class SchemaBuilder
    {
        private readonly Schema schema;
        public SchemaBuilder(Guid guid) { schema = new Schema(guid); }

        /// <summary>
        /// This stub checks the name but does not keep it, whereas Revit stores it on the schema it
        /// builds.
        /// </summary>
        public SchemaBuilder SetSchemaName(string schemaName)
        {
            if (string.IsNullOrEmpty(schemaName) || !char.IsLetter(schemaName[0]) || schemaName.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The schema name is not valid.");
            return this;
        }

        /// <summary>
        /// These four setters ignore their argument in this stub, so no vendor id or access level
        /// is stored, whereas Revit keeps them on the schema it builds.
        /// </summary>
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetDocumentation(string documentation) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (schema.Fields.Any(f => f.FieldName == fieldName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field " + fieldName + " exists already.");
            var f = new Field(fieldName, fieldType);
            schema.Fields.Add(f);
            return new FieldBuilder(f);
        }

        public Schema Finish() => Schema.Register(schema);
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("schema"); }
        public Entity(Guid guid) : this(Schema.Lookup(guid)) { }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public FieldType Get<FieldType>(string fieldName)
        {
            Field f = Check(fieldName, typeof(FieldType));
            return values.TryGetValue(f.FieldName, out object v) ? (FieldType)v : default(FieldType);
        }

        public FieldType Get<FieldType>(Field field) => Get<FieldType>(field.FieldName);

        public void Set<FieldType>(string fieldName, FieldType value)
        {
            Field f = Check(fieldName, typeof(FieldType));
            values[f.FieldName] = value;
        }

        public void Set<FieldType>(Field field, FieldType value) => Set(field.FieldName, value);

        private Field Check(string fieldName, Type type)
        {
            if (Schema == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            Field f = Schema.GetField(fieldName) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The schema has no field " + fieldName + ".");
            if (f.ValueType != type) throw new Autodesk.Revit.Exceptions.ArgumentException("The field " + fieldName + " holds " + f.ValueType.Name + ", not " + type.Name + ".");
            return f;
        }

        internal Entity Copy()
        {
            var e = Schema == null ? new Entity() : new Entity(Schema);
            foreach (var kv in values) e.values[kv.Key] = kv.Value;
            return e;
        }
    }

    /// <summary>An element that only holds entities.</summary>
    public partial class DataStorage : Element
    {
        internal DataStorage() { }
        public static DataStorage Create(Document document) => document.Add(new DataStorage());
    }

    /// <summary>Elements that hold an entity of the schema.</summary>
    public partial class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid schemaGuid;
        public ExtensibleStorageFilter(Guid schemaGuid) { this.schemaGuid = schemaGuid; }
        public override bool PassesFilter(Element element) => element.Data.Entities.ContainsKey(schemaGuid) != Inverted;
    }
}
