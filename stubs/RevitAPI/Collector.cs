// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> elements;

        public FilteredElementCollector(Document document)
        {
            elements = document.Elements;
        }

        /// <summary>
        /// Elements of the view: those drawn in it and those of the model.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            // Here every element not owned by a view counts as in the view, whatever its
            // visibility, while Revit's view collector keeps only the elements visible in that
            // view.
            elements = document.Elements.Where(e => e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId);
        }

        public FilteredElementCollector OfClass(Type type)
        {
            return WherePasses(new ElementClassFilter(type));
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            elements = elements.Where(e => !(e is ElementType));
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            elements = elements.Where(filter.PassesFilter).ToList();
            return this;
        }

        public IEnumerator<Element> GetEnumerator()
        {
            return elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type type;

        public ElementClassFilter(Type type)
        {
            this.type = type;
        }

        public override bool PassesFilter(Element element)
        {
            return type.IsInstanceOfType(element);
        }
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly ICollection<BuiltInCategory> categories;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories)
        {
            this.categories = categories;
        }

        public override bool PassesFilter(Element element)
        {
            return element.Category != null && categories.Contains(element.Category.BuiltInCategory);
        }
    }

    public class ElementIntersectsSolidFilter : ElementFilter
    {
        readonly Solid solid;

        public ElementIntersectsSolidFilter(Solid solid)
        {
            this.solid = solid;
        }

        public override bool PassesFilter(Element element)
        {
            return element.get_Geometry(new Options()).OfType<Solid>().Any(s => GeometryKernel.Intersects(s, solid));
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class ExtensibleStorageFilter : ElementFilter
    {
        readonly Guid schemaGuid;

        public ExtensibleStorageFilter(Guid schemaGuid)
        {
            this.schemaGuid = schemaGuid;
        }

        public override bool PassesFilter(Element element)
        {
            return element.HasEntity(schemaGuid);
        }
    }
}
