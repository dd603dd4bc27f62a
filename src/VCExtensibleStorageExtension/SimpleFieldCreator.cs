/*
 * Adds a single-value field, named after a non-generic property, to a schema builder. A property
 * type that implements an interface named IRevitEntity is stored as Entity, with the sub-schema
 * GUID from its SchemaAttribute. Any other type is passed to the builder as is.
 */
using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;
using VCExtensibleStorageExtension.Attributes;
using System;
using System.Windows.Forms;

namespace VCExtensibleStorageExtension
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    class SimpleFieldCreator : IFieldFactory
    {
        
        public FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo)
        {
            Autodesk.Revit.DB.ExtensibleStorage.FieldBuilder fieldBuilder = null;
            try
            {
                // GetInterface matches by simple name, so an interface called IRevitEntity in any
                // namespace counts.
                Type IRevitEntity = propertyInfo.PropertyType.GetInterface("IRevitEntity");
                if (IRevitEntity != null)
                {
                    AttributeExtractor<SchemaAttribute> schemaExtractor = new AttributeExtractor<SchemaAttribute>();

                    fieldBuilder = schemaBuilder.AddSimpleField(propertyInfo.Name, typeof(Entity));

                    SchemaAttribute schemaAttribute = schemaExtractor.GetAttribute(propertyInfo.PropertyType);
                    fieldBuilder.SetSubSchemaGUID(schemaAttribute.GUID);
                }
                else
                {
                    fieldBuilder = schemaBuilder.AddSimpleField(propertyInfo.Name, propertyInfo.PropertyType);
                }
                return fieldBuilder;
            }
            catch (Exception ex)
            {
                // Any failure from the schema builder or the attribute lookup is shown to the user
                // and then thrown on, so no schema is built without the field.
                System.Windows.Forms.MessageBox.Show("Yuck " + propertyInfo.Name + "\n" + ex.Message);
                // A bare throw keeps the original exception and its stack trace once the modal
                // message box is closed.
                throw;
            }
            
        }
    }
}
