/*
 * Stored record for one fire compartment: its id, the unique id of its level, and optional
 * overrides that stay null when unset.
 */
using Autodesk.Revit.DB;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Compartments
{
    internal class CompartmentSm
    {
        public string Id { get; set; } = null;
        public string LevelUniqueId { get; set; } = null;
        public int? SecurityLevelOverride { get; set; } = null;
        public double? CeilingDevicePlacementHeightMM { get; set; } = null;
    }
}
