using System;
using System.Linq;
using System.Reflection;

using Autodesk.Revit.DB.ExtensibleStorage;

using VCExtensibleStorageExtension.Attributes;

namespace VCExtensibleStorageExtension
{
    /// <summary>
    /// Provides methods to create backing <see cref="Schema"/>s of existing <see cref="IRevitEntity"/>-objects,
    /// stores the <see cref="IRevitEntity"/>-objects as <see cref="Entity"/>-objects, and retrieves the entity
    /// later and converts it back to the original type.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface ISchemaCreator
    {
        /// <summary>
        /// Creates a <see cref="Schema"/> representing the given <see cref="IRevitEntity"/>-Type.
        /// The <see cref="Schema"/>-GUID is derived from the <see cref="Type"/>s <see cref="SchemaAttribute"/>
        /// and is unique for a given <see cref="Document"/> but related entities in <see cref="ExtensibleStorage"/> with the same
        /// GUID will be of the same type.
        /// </summary>
        /// <exception cref="SchemaException">If the given <see cref="Type"/> is missing the <see cref="SchemaAttribute"/>.</exception>
        /// <param name="type">The type, for wich the <see cref="Schema"/> should be created.</param>
        /// <returns>A <see cref="Schema"/> representing the given <see cref="IRevitEntity"/>-Type.</returns>
        Schema CreateSchema(Type type);
    }

    /// <summary>
    /// Converts <see cref="IRevitEntity"/>-Objects to <see cref="Entity"/>-Objects and vice versa.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface IEntityConverter
    {
        /// <summary>
        /// Converts a given <see cref="IRevitEntity"/> into an <see cref="Entity"/> of the correct <see cref="Schema"/>.
        /// </summary>
        /// <param name="revitEntity">The <see cref="IRevitEntity"/>-object that will be converted.</param>
        /// <returns>An <see cref="Entity"/> representing the given <see cref="IRevitEntity"/>.</returns>
        Entity Convert(IRevitEntity revitEntity);

        /// <summary>
        /// Converts a given <see cref="Entity"/> to a <see cref="IRevitEntity"/> using Reflection.
        /// </summary>
        /// <typeparam name="TRevitEntity">The Type of the revitEntity</typeparam>
        /// <param name="entity">The <see cref="Entity"/> that will be converted.</param>
        /// <returns>An <see cref="IRevitEntity"/> representing the given <see cref="Entity"/>.</returns>
        TRevitEntity Convert<TRevitEntity>(Entity entity)
            where TRevitEntity : class, IRevitEntity;
    }

    /// <summary>
    /// Interface for creating a <see cref="FieldBuilder"/>.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface IFieldFactory
    {
        /// <summary>
        /// Creates and initializes a <see cref="FieldBuilder"/> for the given <see cref="SchemaBuilder"/>.
        /// </summary>
        /// <param name="schemaBuilder">A <see cref="SchemaBuilder"/> in which the created <see cref="FieldBuilder"/> will be used.</param>
        /// <param name="propertyInfo">A <see cref="PropertyInfo"/></param>
        /// <returns>A <see cref="FieldBuilder"/>.</returns>
        FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo);
    }
}
