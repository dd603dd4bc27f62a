/*
 * Adds an array field, named after a list property, to a schema builder. Elements whose type
 * implements an interface named IRevitEntity are stored as Entity values, with the sub-schema GUID
 * read from that type's SchemaAttribute. Any other element type is stored as itself.
 */
using System;
using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;
using VCExtensibleStorageExtension.Attributes;

namespace VCExtensibleStorageExtension
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    class ArrayFieldCreator : IFieldFactory
    {   
        public FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo)
        {
            Autodesk.Revit.DB.ExtensibleStorage.FieldBuilder fieldBuilder;
            // The first generic argument is taken as the element type, as for List<T>.
            Type genericArgumentType = propertyInfo.PropertyType.GetGenericArguments()[0];
            Type IRevitEntity = genericArgumentType.GetInterface("IRevitEntity");
            if (IRevitEntity != null)
            {
                fieldBuilder = schemaBuilder.AddArrayField(propertyInfo.Name, typeof(Entity));
                AttributeExtractor<SchemaAttribute> schemaExtractor = new AttributeExtractor<SchemaAttribute>();
                SchemaAttribute schemaAttribute = schemaExtractor.GetAttribute(genericArgumentType);
                fieldBuilder.SetSubSchemaGUID(schemaAttribute.GUID);
            }
            else
            {
                fieldBuilder = schemaBuilder.AddArrayField(propertyInfo.Name, genericArgumentType);
            }
            return fieldBuilder;
        }
    }
}
