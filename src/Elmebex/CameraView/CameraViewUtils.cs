/*
 * Defines the extensible storage schema identifier, a shared updater flag, and ViewEntity, whose
 * two Field-marked properties form the stored record.
 */
using System;
using Autodesk.Revit.DB;
using VCExtensibleStorageExtension.Attributes;
using VCExtensibleStorageExtension;


namespace Elmebex.CameraView
{
    public static class CameraViewUtils
    {
        public const string schemaString = "D7E5A074-E4C5-4FC1-BDAD-D288D28F9A1D";
        /// <summary>
        /// Parsed from the same string the Schema attribute uses, so both refer to one schema.
        /// </summary>
        public static Guid schemaGUID = new Guid(schemaString);
        public static bool updaterIsRunning = false;

        [Schema(schemaString,  "cameraSchema" )]
        public class ViewEntity: IRevitEntity
        {
            [Field]
            public int cameraId { get;  set; }

            [Field]
            public String lensName { get; set; }
        }
    }
}
