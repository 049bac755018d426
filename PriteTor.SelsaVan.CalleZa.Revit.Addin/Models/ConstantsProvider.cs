/*
 * Supplies the add-in's fixed unit factors, folders, web app address and identity through
 * IConstantsProvider. Each value is an expression-bodied property, so the two folder paths are
 * recomputed from the temp and Documents folders on every read.
 */
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.IO;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models
{
    /// <summary>
    /// Fixed values of the add-in. AddinVendor and AddinGuidString match the .addin manifest.
    /// </summary>
    internal class ConstantsProvider : IConstantsProvider
    {
        public int COORDS_ROUNDING_DIGITS => 4;
        public double FEET_TO_METER => 0.3048;
        /// <summary>
        /// The reciprocal of FEET_TO_METER, about 3.2808 feet per metre.
        /// </summary>
        public double METER_TO_FEET => 1 / 0.3048;
        public string AppTempDirectoryPath => Path.Combine(Path.GetTempPath(), "CalleZa");
        public string AppExportDirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CalleZa");
        public string AppSettingFilesExtension => ".txt";
        public string WebAppUrl => "http://localhost:3000";
        public string AddinVendor => "PriteTor";
        public string AddinGuidString => "573d369a-df8d-434e-b682-f4ab23344646";
    }
}
