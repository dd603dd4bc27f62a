using System;
using System.Reflection;

namespace VCExtensibleStorageExtension
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class AttributeExtractor<TAttribute> where TAttribute : Attribute
    {
        /// <summary>
        /// Returns the attribute on the type or property; throws when it is missing.
        /// </summary>
        public TAttribute GetAttribute(MemberInfo memberInfo)
        {
            TAttribute attribute = memberInfo.GetCustomAttribute<TAttribute>();
            if (attribute == null)
            {
                throw new InvalidOperationException(string.Format("{0} has no {1}.", memberInfo.Name, typeof(TAttribute).Name));
            }
            return attribute;
        }
    }
}
