/*
 * Supplies fixed values such as coordinate rounding digits, metre/foot conversion factors,
 * application directory paths, the web app address and add-in identity.
 */
namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public interface IConstantsProvider
    {
        int COORDS_ROUNDING_DIGITS { get; }
        double METER_TO_FEET { get; }
        double FEET_TO_METER { get; }
        string AppTempDirectoryPath { get; }
        string AppExportDirectoryPath { get; }
        string AppSettingFilesExtension { get; }
        string WebAppUrl { get; }
        string AddinVendor { get; }
        string AddinGuidString { get; }
    }
}
