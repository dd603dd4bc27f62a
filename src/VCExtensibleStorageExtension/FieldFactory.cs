using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Text;

namespace VCExtensibleStorageExtension
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    class FieldFactory : IFieldFactory
    {
        /// <summary>
        /// Picks a creator by property type. A generic type must be or implement IList&lt;T&gt; or
        /// IDictionary&lt;TKey, TValue&gt;, and the first matching interface decides. Every
        /// non-generic type, arrays such as int[] included, goes to the simple creator. A generic
        /// type that matches neither interface throws NotSupportedException, so no field is added
        /// for it.
        /// </summary>
        public FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo)
        {
            IFieldFactory fieldCreator = null;
            Type propertyType = propertyInfo.PropertyType;
            if (propertyType.IsGenericType)
            {
                Type[] interfaces = propertyType.GetInterfaces().Prepend(propertyType).ToArray();

                foreach (Type interfaceType in interfaces)
                {
                    if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IList<>))
                    {
                        fieldCreator = new ArrayFieldCreator();
                        break;
                    }
                    else if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                    {
                        fieldCreator = new MapFieldCreator();
                        break;
                    }
                }
                if (fieldCreator == null)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.AppendLine(string.Format("Type {0} does not supported.", propertyType));
                    builder.AppendLine("Only IList<T> and IDictionary<TKey, TValue> generic types are supproted");
                    throw new NotSupportedException(builder.ToString());
                }
            }
            else
            {
                fieldCreator = new SimpleFieldCreator();
            }
            return fieldCreator.CreateField(schemaBuilder, propertyInfo);
        }
    }
}
