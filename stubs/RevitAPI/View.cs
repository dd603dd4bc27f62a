// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DisplayStyle
    {
        Wireframe,
        HLR,
        ShadingWithEdges,
        Realistic,
        FlatColors
    }

    public enum ViewDetailLevel
    {
        Coarse,
        Medium,
        Fine
    }

    public enum ViewFamily
    {
        ThreeDimensional
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document, string name, ViewFamily viewFamily) : base(document, name)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }

    public class View : Element
    {
        DisplayStyle displayStyle = DisplayStyle.HLR;
        ViewDetailLevel detailLevel = ViewDetailLevel.Coarse;

        public View(Document document, string name) : base(document, name, BuiltInCategory.OST_Views)
        {
        }

        public DisplayStyle DisplayStyle
        {
            get => displayStyle;
            set
            {
                var old = displayStyle;
                Document.Record(this, () => displayStyle = old);
                displayStyle = value;
            }
        }

        public ViewDetailLevel DetailLevel
        {
            get => detailLevel;
            set
            {
                var old = detailLevel;
                Document.Record(this, () => detailLevel = old);
                detailLevel = value;
            }
        }
    }

    public class ViewPlan : View
    {
        public ViewPlan(Document document, string name) : base(document, name)
        {
        }
    }

    public class ViewOrientation3D
    {
        /// <summary>
        /// This stub drops the up direction and has no UpDirection property, unlike Revit's
        /// ViewOrientation3D, which keeps it.
        /// </summary>
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }

        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        ViewOrientation3D orientation = new ViewOrientation3D(XYZ.Zero, XYZ.BasisZ, XYZ.BasisY);

        View3D(Document document, string name) : base(document, name)
        {
        }

        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
        {
            document.CheckModifiable();
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || type.ViewFamily != ViewFamily.ThreeDimensional)
            {
                throw new ArgumentException("The view family type is not a 3D view type.");
            }
            return new View3D(document, "3D View " + document.Elements.OfType<View3D>().Count());
        }

        public ViewOrientation3D GetOrientation()
        {
            return orientation;
        }

        public void SetOrientation(ViewOrientation3D newOrientation)
        {
            var old = orientation;
            Document.Record(this, () => orientation = old);
            orientation = newOrientation;
        }
    }

    public enum ExportRange
    {
        SetOfViews
    }

    public enum ZoomFitType
    {
        FitToPage
    }

    public enum FitDirectionType
    {
        Horizontal,
        Vertical
    }

    public class ImageExportOptions
    {
        IList<ElementId> views = new List<ElementId>();

        public string FilePath { get; set; }

        public ExportRange ExportRange { get; set; }

        public ZoomFitType ZoomType { get; set; }

        public int PixelSize { get; set; } = 512;

        public FitDirectionType FitDirection { get; set; }

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets)
        {
            views = viewsAndSheets.ToList();
        }

        public IList<ElementId> GetViewsAndSheets()
        {
            return views.ToList();
        }

        /// <summary>
        /// The suffix an export adds to the file path for this view.
        /// </summary>
        public static string GetFileName(Document document, ElementId viewId)
        {
            return " - 3D View - " + document.GetElement(viewId).Name;
        }
    }
}
