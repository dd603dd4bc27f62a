/*
 * Builds a Revit extensible-storage schema for a class from its attributes: the SchemaAttribute
 * gives the GUID and the schema name, and each public property marked with a FieldAttribute
 * becomes one field through FieldFactory. The FieldAttribute can also give the field documentation
 * and a spec. Properties without the attribute are skipped. When a schema with the same GUID is
 * already registered, it is returned as it is, so the class's current properties are not checked
 * against it.
 */
using System;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using VCExtensibleStorageExtension.Attributes;

namespace VCExtensibleStorageExtension
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class SchemaCreator : ISchemaCreator
    {
        public Schema CreateSchema(Type type)
        {
            AttributeExtractor<SchemaAttribute> schemaExtractor = new AttributeExtractor<SchemaAttribute>();
            SchemaAttribute schemaAttribute = schemaExtractor.GetAttribute(type);
            // A schema already registered under the GUID is reused, as Revit keeps one per GUID.
            Schema schema = Schema.Lookup(schemaAttribute.GUID);
            if (schema != null)
            {
                return schema;
            }

            SchemaBuilder schemaBuilder = new SchemaBuilder(schemaAttribute.GUID);
            schemaBuilder.SetSchemaName(schemaAttribute.SchemaName);
            IFieldFactory fieldFactory = new FieldFactory();
            foreach (PropertyInfo propertyInfo in type.GetProperties())
            {
                FieldAttribute fieldAttribute = propertyInfo.GetCustomAttribute<FieldAttribute>();
                if (fieldAttribute == null)
                {
                    continue;
                }
                FieldBuilder fieldBuilder = fieldFactory.CreateField(schemaBuilder, propertyInfo);
                // A null or empty Documentation leaves the field with no documentation.
                if (!string.IsNullOrEmpty(fieldAttribute.Documentation))
                {
                    fieldBuilder.SetDocumentation(fieldAttribute.Documentation);
                }
                if (fieldAttribute.SpecTypeId != "")
                {
                    fieldBuilder.SetSpec(new ForgeTypeId(fieldAttribute.SpecTypeId));
                }
            }
            // Finish registers the schema with Revit, so a later Schema.Lookup of this GUID
            // returns it instead of building it again.
            return schemaBuilder.Finish();
        }
    }
}
