using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;
using VCExtensibleStorageExtension.Attributes;
using VCExtensibleStorageExtension.ElementExtensions;

namespace VCExtensibleStorageExtension
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class EntityConverter : IEntityConverter
    {
        readonly ISchemaCreator schemaCreator;

        public EntityConverter(ISchemaCreator schemaCreator)
        {
            this.schemaCreator = schemaCreator;
        }

        public Entity Convert(IRevitEntity revitEntity)
        {
            Schema schema = schemaCreator.CreateSchema(revitEntity.GetType());
            Entity entity = new Entity(schema);
            foreach (PropertyInfo propertyInfo in FieldProperties(revitEntity.GetType()))
            {
                Field field = schema.GetField(propertyInfo.Name);
                object value = propertyInfo.GetValue(revitEntity);
                // An unset property leaves its field unset.
                if (field == null || value == null)
                {
                    continue;
                }
                switch (field.ContainerType)
                {
                    case ContainerType.Simple:
                        if (value is IRevitEntity subEntity)
                        {
                            entity.Set(field, Convert(subEntity));
                        }
                        else
                        {
                            Invoke(typeof(Entity), "Set", new[] { field.ValueType }, entity, field, value);
                        }
                        break;
                    case ContainerType.Array:
                        IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
                        foreach (object item in (IEnumerable)value)
                        {
                            list.Add(item is IRevitEntity revitItem ? Convert(revitItem) : item);
                        }
                        Invoke(typeof(EntityExtension), "SetWrapper", new[] { field.ValueType }, null, entity, field, list);
                        break;
                    case ContainerType.Map:
                        IDictionary map = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
                        foreach (DictionaryEntry pair in (IDictionary)value)
                        {
                            map.Add(pair.Key, pair.Value is IRevitEntity revitValue ? Convert(revitValue) : pair.Value);
                        }
                        Invoke(typeof(EntityExtension), "SetWrapper", new[] { field.KeyType, field.ValueType }, null, entity, field, map);
                        break;
                }
            }
            return entity;
        }

        public TRevitEntity Convert<TRevitEntity>(Entity entity) where TRevitEntity : class, IRevitEntity
        {
            return (TRevitEntity)Convert(entity, typeof(TRevitEntity));
        }

        private object Convert(Entity entity, Type type)
        {
            object revitEntity = Activator.CreateInstance(type);
            foreach (PropertyInfo propertyInfo in FieldProperties(type))
            {
                Field field = entity.Schema.GetField(propertyInfo.Name);
                if (field == null)
                {
                    continue;
                }
                Type propertyType = propertyInfo.PropertyType;
                object value;
                switch (field.ContainerType)
                {
                    case ContainerType.Simple:
                        value = Invoke(typeof(Entity), "Get", new[] { field.ValueType }, entity, field);
                        if (value is Entity subEntity)
                        {
                            value = subEntity.IsValid() ? Convert(subEntity, propertyType) : null;
                        }
                        break;
                    case ContainerType.Array:
                        Type itemType = propertyType.GetGenericArguments()[0];
                        IList list = (IList)Activator.CreateInstance(Concrete(propertyType, typeof(List<>).MakeGenericType(itemType)));
                        foreach (object item in (IEnumerable)Invoke(typeof(Entity), "Get", new[] { typeof(IList<>).MakeGenericType(field.ValueType) }, entity, field))
                        {
                            list.Add(item is Entity itemEntity ? Convert(itemEntity, itemType) : item);
                        }
                        value = list;
                        break;
                    default:
                        Type[] arguments = propertyType.GetGenericArguments();
                        IDictionary map = (IDictionary)Activator.CreateInstance(Concrete(propertyType, typeof(Dictionary<,>).MakeGenericType(arguments)));
                        foreach (DictionaryEntry pair in (IDictionary)Invoke(typeof(Entity), "Get", new[] { typeof(IDictionary<,>).MakeGenericType(field.KeyType, field.ValueType) }, entity, field))
                        {
                            map.Add(pair.Key, pair.Value is Entity valueEntity ? Convert(valueEntity, arguments[1]) : pair.Value);
                        }
                        value = map;
                        break;
                }
                propertyInfo.SetValue(revitEntity, value);
            }
            return revitEntity;
        }

        private static IEnumerable<PropertyInfo> FieldProperties(Type type)
        {
            return type.GetProperties().Where(p => p.GetCustomAttribute<FieldAttribute>() != null);
        }

        /// <summary>
        /// An interface-typed property gets the plain List or Dictionary.
        /// </summary>
        private static Type Concrete(Type propertyType, Type fallback)
        {
            return propertyType.IsInterface ? fallback : propertyType;
        }

        /// <summary>
        /// Calls the generic method with two or three parameters whose field-typed overload
        /// matches the field, with the type arguments only known at run time.
        /// </summary>
        private static object Invoke(Type owner, string name, Type[] typeArguments, object target, params object[] arguments)
        {
            MethodInfo method = owner.GetMethods()
                .Where(m => m.Name == name && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == typeArguments.Length)
                .Where(m => m.GetParameters().Length == arguments.Length)
                .First(m => m.GetParameters()[target == null ? 1 : 0].ParameterType == typeof(Field));
            try
            {
                return method.MakeGenericMethod(typeArguments).Invoke(target, arguments);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }
}
