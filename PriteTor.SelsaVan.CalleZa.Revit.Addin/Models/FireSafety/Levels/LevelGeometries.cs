/*
 * Collects one level's plan geometry: room outlines, door geometries and flat plan segments. Each
 * list starts empty, so callers can append or replace.
 */
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Rooms;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;

internal class LevelGeometries
{
    public string UniqueId { get; set; }
    public List<RoomGeometry> Rooms { get; set; } = new();
    public List<DoorGeometry> Doors { get; set; } = new();
    public List<List<double>> PlanGeometrySegments { get; set; } = new();
}
