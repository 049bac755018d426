using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    /// <summary>
    /// Application-wide settings read as strings, plus a settable set of Revit built-in categories
    /// used for fire safety plan illustration.
    /// </summary>
    public interface IGlobalSettings
    {
        string WebAppUrlOverwrite { get; }
        string WebAppIsDebug { get; }
        string PromptExportLevelDataToJson { get; }
        string PromptExportLevelDataToSvg { get; }
        HashSet<BuiltInCategory> FireSafetyPlanIllustratedCategories { get; set; }
    }
}
