using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Collections.Generic;

namespace VCExtensibleStorageExtension.ElementExtensions
{
    /// <summary>
    /// Provides methods to extend Autodesk.Revit.DB.ExtensibleStorage.Entity type.
    /// </summary>
    public static class EntityExtension
    {         
        /// <summary>
        /// Sets the IList containing values.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="entity">The Entity.</param>
        /// <param name="field">The Field.</param>
        /// <param name="value">The values to set.</param>
        public static void SetWrapper<T>(this Entity entity, Field field, IList<T> value)
        {
            // The parameter is typed IList<T>, so Entity.Set is called with IList<T> as its field
            // type. Array fields are read and written only through IList<T>, not through a
            // concrete list type.
            entity.Set(field, value);
        }

        /// <summary>
        /// Sets the IList containing values.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="entity">The Entity.</param>
        /// <param name="field">The Field.</param>
        /// <param name="value">The values to set.</param>
        /// <param name="displayUnitType">Specifies the display units to which the field is expressed.
        /// Fields should always be expressed in Revit's internal units.</param>
        public static void SetWrapper<T>(this Entity entity, Field field, IList<T> value, ForgeTypeId displayUnitType)
        {
            // The field type is given explicitly so that a List<T> argument does not become the
            // field type.
            entity.Set<IList<T>>(field, value, displayUnitType);
        }

        /// <summary>
        /// Sets the IDictionary containing key-value pairs.
        /// </summary>
        /// <typeparam name="TKey">The type of the keys.</typeparam>
        /// <typeparam name="TValue">The type of the values.</typeparam>
        /// <param name="entity">The Entity.</param>
        /// <param name="field">The Field.</param>
        /// <param name="value">The key-value pairs to set.</param>
        public static void SetWrapper<TKey, TValue>(this Entity entity, Field field, IDictionary<TKey, TValue> value)
        {
            // The parameter typing makes IDictionary<TKey, TValue> the field type that map fields
            // are stored under.
            entity.Set(field, value);
        }

        /// <summary>
        /// Sets the IDictionary containing key-value pairs.
        /// </summary>
        /// <typeparam name="TKey">The type of the keys.</typeparam>
        /// <typeparam name="TValue">The type of the values.</typeparam>
        /// <param name="entity">The Entity.</param>
        /// <param name="field">The Field.</param>
        /// <param name="value">The key-value pairs to set.</param>
        /// <param name="displayUnitType">Specifies the display units to which the field is expressed.
        /// Fields should always be expressed in Revit's internal units.</param>
        public static void SetWrapper<TKey, TValue>(this Entity entity, Field field, IDictionary<TKey, TValue> value, ForgeTypeId displayUnitType)
        {
            // The field type is given explicitly, as in the list overload, so that a concrete
            // dictionary type is never used.
            entity.Set<IDictionary<TKey, TValue>>(field, value, displayUnitType);
        }
    }
}
