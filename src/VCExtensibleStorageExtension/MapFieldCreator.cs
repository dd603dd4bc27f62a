/*
 * Adds a map field, named after a dictionary property, to a schema builder. Values whose type
 * implements an interface named IRevitEntity are stored as Entity, with the sub-schema GUID from
 * that type's SchemaAttribute. Otherwise both the key type and the value type are used as they
 * stand.
 */
using System;
using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;
using VCExtensibleStorageExtension.Attributes;

namespace VCExtensibleStorageExtension
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    class MapFieldCreator : IFieldFactory
    {    
        public FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo)
        {
            Autodesk.Revit.DB.ExtensibleStorage.FieldBuilder fieldBuilder;
            // Generic arguments are read in key, value order, as for Dictionary<TKey, TValue>;
            // only the value type is checked for IRevitEntity.
            Type genericKeyArgumentType = propertyInfo.PropertyType.GetGenericArguments()[0];
            Type genericValueArgumentType = propertyInfo.PropertyType.GetGenericArguments()[1];
            Type IRevitEntity = genericValueArgumentType.GetInterface("IRevitEntity");
            if (IRevitEntity != null)
            {
                fieldBuilder = schemaBuilder.AddMapField(propertyInfo.Name, genericKeyArgumentType, typeof(Entity));
                AttributeExtractor<SchemaAttribute> schemaExtractor = new AttributeExtractor<SchemaAttribute>();
                SchemaAttribute schemaAttribute = schemaExtractor.GetAttribute(genericValueArgumentType);
                fieldBuilder.SetSubSchemaGUID(schemaAttribute.GUID);
            }
            else
            {  
                fieldBuilder = schemaBuilder.AddMapField( propertyInfo.Name, genericKeyArgumentType, genericValueArgumentType);
            }
            bool needsSub = fieldBuilder.NeedsSubSchemaGUID();
            
            return fieldBuilder;
        }
    }
}
