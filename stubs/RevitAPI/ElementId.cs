// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Unlike Revit's ElementId, this one has no ordering and no &lt; or &gt;.
    /// </summary>
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }

        public bool Equals(ElementId other)
        {
            return !ReferenceEquals(other, null) && other.IntegerValue == IntegerValue;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ElementId);
        }

        public override int GetHashCode()
        {
            return IntegerValue;
        }

        public override string ToString()
        {
            return IntegerValue.ToString();
        }

        public static bool operator ==(ElementId a, ElementId b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ElementId a, ElementId b)
        {
            return !(a == b);
        }
    }
}
