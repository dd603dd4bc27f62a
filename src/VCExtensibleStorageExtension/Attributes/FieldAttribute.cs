/*
 * Property attribute that holds optional documentation and a spec type id, which starts as an
 * empty string rather than null.
 */
using Autodesk.Revit.DB;
using System;

namespace VCExtensibleStorageExtension.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class FieldAttribute : Attribute
    {
        public FieldAttribute()
        {
            SpecTypeId = "";
        }

        public string Documentation { get; set; }

        public string SpecTypeId { get; set; }
    }
}
