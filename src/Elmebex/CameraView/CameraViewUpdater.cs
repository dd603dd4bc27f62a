/*
 * Revit updater that, when family instances change, finds every 3D view whose stored entity names
 * that instance as its camera and rebuilds the view from it with the stored lens name. A static
 * flag, plus the flag in Utils, makes calls that arrive while views are being built return at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using VCExtensibleStorageExtension.ElementExtensions;

namespace Elmebex.CameraView
{
    public class CameraViewUpdater : IUpdater
    {
        static AddInId m_appId;
        static UpdaterId m_updaterId;
        /// <summary>
        /// Static, so it is shared by every instance of this updater.
        /// </summary>
        static bool _isApplyingView;

        public CameraViewUpdater(AddInId id)
        {
            m_appId = id;
            // Each construction overwrites the shared fields, and the fixed GUID keeps the updater
            // id the same every time.
            m_updaterId = new UpdaterId(m_appId, new Guid("FD75582D-B43E-43D8-B1C1-CE8D3F7E2F5B"));
        }

        public void Execute(UpdaterData updaterData)
        {
            if (Utils.CreatingNewView || _isApplyingView) return;

            try
            {
                _isApplyingView = true;
                Document doc = updaterData.GetDocument();

                foreach (var id in updaterData.GetModifiedElementIds())
                {
                    FamilyInstance familyInstance = doc.GetElement(id) as FamilyInstance;
                    if (familyInstance == null) continue;

                    // Views without the schema are filtered out first, then matched on the
                    // modified element's integer id.
                    List<View3D> view3dList = new FilteredElementCollector(doc)
                        .OfClass(typeof(View3D))
                        .WherePasses(new ExtensibleStorageFilter(CameraViewUtils.schemaGUID))
                        .Where(q => q.GetEntity<CameraViewUtils.ViewEntity>() != null)
                        .Where(q => q.GetEntity<CameraViewUtils.ViewEntity>().cameraId == id.IntegerValue)
                        .Cast<View3D>()
                        .ToList();

                    foreach (var view3d in view3dList)
                    {
                        var entity = view3d.GetEntity<CameraViewUtils.ViewEntity>();
                        var lensName = entity.lensName;

                        // Passes the view's own display style so the rebuild keeps it.
                        Utils.MakeView(familyInstance, view3d, view3d.DisplayStyle, lensName);
                    }
                }
            }
            finally
            {
                // Cleared in finally so a failed rebuild does not leave the updater blocked.
                _isApplyingView = false;
            }
        }

        string IUpdater.GetAdditionalInformation()
        {
            return "";
        }

        ChangePriority IUpdater.GetChangePriority()
        {
            return ChangePriority.Annotations;
        }
        public UpdaterId GetUpdaterId()
        {
            return m_updaterId;
        }

        string IUpdater.GetUpdaterName()
        {
            return "Elmebex Camera View Updater";
        }
    }
}
