// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId
    {
        /// <summary>
        /// The type id is ignored in this stub, unlike Revit, whose ForgeTypeId keeps it and
        /// returns it from TypeId.
        /// </summary>
        public ForgeTypeId(string typeId)
        {
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum ContainerType
    {
        Simple,
        Array,
        Map
    }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> schemas = new Dictionary<Guid, Schema>();
        readonly List<Field> fields;

        internal Schema(Guid guid, List<Field> fields)
        {
            GUID = guid;
            this.fields = fields;
            foreach (var f in fields)
            {
                f.Schema = this;
            }
        }

        public Guid GUID { get; }

        public static Schema Lookup(Guid guid)
        {
            return schemas.TryGetValue(guid, out var s) ? s : null;
        }

        internal static void Register(Schema schema)
        {
            if (schemas.ContainsKey(schema.GUID))
            {
                throw new InvalidOperationException("A schema with this GUID already exists.");
            }
            schemas[schema.GUID] = schema;
        }

        public Field GetField(string fieldName)
        {
            return fields.FirstOrDefault(f => f.FieldName == fieldName);
        }
    }

    public class SchemaBuilder
    {
        readonly Guid guid;
        readonly List<FieldBuilder> fieldBuilders = new List<FieldBuilder>();

        public SchemaBuilder(Guid guid)
        {
            this.guid = guid;
        }

        /// <summary>
        /// The name is ignored in this stub, unlike Revit, which keeps it on the finished schema as
        /// SchemaName.
        /// </summary>
        public SchemaBuilder SetSchemaName(string schemaName)
        {
            return this;
        }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            return Add(new FieldBuilder(fieldName, ContainerType.Simple, null, fieldType));
        }

        public FieldBuilder AddArrayField(string fieldName, Type fieldType)
        {
            return Add(new FieldBuilder(fieldName, ContainerType.Array, null, fieldType));
        }

        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType)
        {
            return Add(new FieldBuilder(fieldName, ContainerType.Map, keyType, valueType));
        }

        FieldBuilder Add(FieldBuilder fieldBuilder)
        {
            if (fieldBuilders.Any(f => f.Field.FieldName == fieldBuilder.Field.FieldName))
            {
                throw new ArgumentException("A field with this name already exists.");
            }
            fieldBuilders.Add(fieldBuilder);
            return fieldBuilder;
        }

        public Schema Finish()
        {
            var missing = fieldBuilders.FirstOrDefault(f => f.NeedsSubSchemaGUID() && f.Field.SubSchemaGUID == Guid.Empty);
            if (missing != null)
            {
                throw new InvalidOperationException("The field " + missing.Field.FieldName + " needs a sub-schema GUID.");
            }
            var schema = new Schema(guid, fieldBuilders.Select(f => f.Field).ToList());
            Schema.Register(schema);
            return schema;
        }
    }

    public class FieldBuilder
    {
        internal FieldBuilder(string name, ContainerType containerType, Type keyType, Type valueType)
        {
            Field = new Field(name, containerType, keyType, valueType);
        }

        internal Field Field { get; }

        public bool NeedsSubSchemaGUID()
        {
            return Field.ValueType == typeof(Entity);
        }

        public FieldBuilder SetSubSchemaGUID(Guid guid)
        {
            Field.SubSchemaGUID = guid;
            return this;
        }

        /// <summary>
        /// The text is ignored in this stub, unlike Revit, which keeps it on the field as its
        /// documentation.
        /// </summary>
        public FieldBuilder SetDocumentation(string documentation)
        {
            return this;
        }

        /// <summary>
        /// The spec is ignored in this stub, so Finish never checks it, unlike Revit, where a
        /// floating-point field without a spec makes Finish throw.
        /// </summary>
        public FieldBuilder SetSpec(ForgeTypeId specTypeId)
        {
            return this;
        }
    }

    public class Field
    {
        internal Field(string name, ContainerType containerType, Type keyType, Type valueType)
        {
            FieldName = name;
            ContainerType = containerType;
            KeyType = keyType;
            ValueType = valueType;
        }

        public string FieldName { get; }

        public ContainerType ContainerType { get; }

        public Type KeyType { get; }

        public Type ValueType { get; }

        public Guid SubSchemaGUID { get; internal set; }

        public Schema Schema { get; internal set; }

        internal Type StoredType
        {
            get
            {
                if (ContainerType == ContainerType.Array)
                {
                    return typeof(IList<>).MakeGenericType(ValueType);
                }
                if (ContainerType == ContainerType.Map)
                {
                    return typeof(IDictionary<,>).MakeGenericType(KeyType, ValueType);
                }
                return ValueType;
            }
        }
    }

    /// <summary>
    /// Keeps a value per field; a field must be set and read as the type it was built with.
    /// </summary>
    public class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema;
        }

        public Schema Schema { get; }

        public Guid SchemaGUID => Schema == null ? Guid.Empty : Schema.GUID;

        public bool IsValid()
        {
            return Schema != null;
        }

        public void Set<FieldType>(Field field, FieldType value)
        {
            Check<FieldType>(field);
            values[field.FieldName] = Copy(value);
        }

        /// <summary>
        /// The unit is ignored in this stub and the value is stored as given, unlike Revit, which
        /// converts it from that unit to internal units.
        /// </summary>
        public void Set<FieldType>(Field field, FieldType value, ForgeTypeId unitTypeId)
        {
            Set(field, value);
        }

        public FieldType Get<FieldType>(Field field)
        {
            Check<FieldType>(field);
            if (values.TryGetValue(field.FieldName, out var value))
            {
                return (FieldType)Copy(value);
            }
            if (field.ContainerType != ContainerType.Simple)
            {
                var empty = field.ContainerType == ContainerType.Array
                    ? typeof(List<>).MakeGenericType(field.ValueType)
                    : typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType);
                return (FieldType)Activator.CreateInstance(empty);
            }
            return field.ValueType == typeof(Entity) ? (FieldType)(object)new Entity() : default(FieldType);
        }

        void Check<FieldType>(Field field)
        {
            if (!IsValid() || field.Schema != Schema)
            {
                throw new ArgumentException("The field does not belong to this entity's schema.");
            }
            if (typeof(FieldType) != field.StoredType)
            {
                throw new InvalidOperationException("The field " + field.FieldName + " is of type " + field.StoredType + ", not " + typeof(FieldType) + ".");
            }
        }

        static object Copy(object value)
        {
            if (value is Entity e)
            {
                return e.Copy();
            }
            var type = value?.GetType();
            if (type != null && type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(Dictionary<,>)))
            {
                return Activator.CreateInstance(type, value);
            }
            return value;
        }

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var pair in values)
            {
                copy.values[pair.Key] = Copy(pair.Value);
            }
            return copy;
        }
    }
}
