using System;

namespace VCExtensibleStorageExtension.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SchemaAttribute : Attribute
    {
        public SchemaAttribute(string guid, string schemaName)
        {
            GUID = new Guid(guid);
            SchemaName = schemaName;
        }

        public Guid GUID { get; }

        public string SchemaName { get; }
    }
}
