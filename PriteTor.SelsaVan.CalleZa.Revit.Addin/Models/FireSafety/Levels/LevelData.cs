/*
 * Describes one exported level: its UniqueId, name, elevation, and the title and path of its
 * document. LevelService fills it and rounds the elevation without unit conversion.
 */
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Extensions;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Rooms;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Xyz = PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.XYZ;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;

internal class LevelData
{
    public string UniqueId { get; set; }
    public string Name { get; set; }
    public double Elevation { get; set; }
    public string DocumentTitle { get; set; }
    public string DocumentPath { get; set; }
}
