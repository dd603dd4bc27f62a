using System;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using VCExtensibleStorageExtension.Attributes;

namespace VCExtensibleStorageExtension.ElementExtensions
{
    public static class RevitEntityElementExtension
    {
        /// <summary>
        /// Sets the Entity.
        /// </summary>
        /// <param name="element">The element to set.</param>
        /// <param name="revitEntity">Instance of IRevitEntity type to set.</param>
        public static void SetEntity(this Element element, IRevitEntity revitEntity)
        {
            // A new SchemaCreator and converter are built on every call. Writing the entity
            // changes the element, so the caller must have a transaction open.
            ISchemaCreator schemaCreator = new SchemaCreator();        
            IEntityConverter entityConverter = new EntityConverter(schemaCreator);
            Entity entity = entityConverter.Convert(revitEntity);
            element.SetEntity(entity);
        }

        /// <summary>
        /// Gets the Entity.
        /// </summary>
        /// <typeparam name="TRevitEntity">The type of Entity to get.</typeparam>
        /// <param name="element">The <see cref="Autodesk.Revit.DB.Element"/> object to get Entity from.</param>
        /// <returns><typeparamref name="TRevitEntity"/> instance with properties which have been previously set on the element.</returns>
        public static TRevitEntity GetEntity<TRevitEntity>(this Element element) where TRevitEntity : class, IRevitEntity
        {
            Type type = typeof(TRevitEntity);
            AttributeExtractor<SchemaAttribute> extractor = new AttributeExtractor<SchemaAttribute>();
            SchemaAttribute schemaAttribute = extractor.GetAttribute(type);
            // Lookup returns null when no schema with this GUID is loaded, for example when
            // nothing of this type was ever stored. The method then returns null rather than
            // throwing; the class constraint makes default(TRevitEntity) null.
            Schema schema = Schema.Lookup(schemaAttribute.GUID);
            if (schema == null)
                return default(TRevitEntity);
            Entity entity = element.GetEntity(schema);
            // An element that holds no data for this schema yields an invalid entity, which also
            // returns null.
            if (entity == null || !entity.IsValid())
                return default(TRevitEntity);

            ISchemaCreator schemaCreator = new SchemaCreator();
            IEntityConverter entityConverter = new EntityConverter(schemaCreator);

            TRevitEntity revitEntity = entityConverter.Convert<TRevitEntity>(entity);
            return revitEntity;
        }

        /// <summary>
        /// Deletes the Entity.
        /// </summary>
        /// <typeparam name="TRevitEntity">The type of Entity to delete.</typeparam>
        /// <param name="element">The <see cref="Autodesk.Revit.DB.Element"/> object to delete Entity from.</param>       
        
        public static bool DeleteEntity<TRevitEntity>(this Element element) where TRevitEntity : class, IRevitEntity
        {
            Type type = typeof(TRevitEntity);
            AttributeExtractor<SchemaAttribute> extractor = new AttributeExtractor<SchemaAttribute>();
            SchemaAttribute schemaAttribute = extractor.GetAttribute(type);
            // Returns false only when the schema is unknown; otherwise it returns what
            // Element.DeleteEntity reports. Deleting changes the element and needs an open
            // transaction.
            Schema schema = Schema.Lookup(schemaAttribute.GUID);
            if (schema == null)
            {
                return false;   
            }
            return element.DeleteEntity(schema);
        }
    }
}
