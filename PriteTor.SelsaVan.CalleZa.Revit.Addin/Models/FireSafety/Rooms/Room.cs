/*
 * Room models: RoomSm holds the fields that RoomService stores and maps back onto rooms by
 * UniqueId, Room adds name, number and measurement values, and RoomGeometry carries a room's
 * boundary loops.
 */
using Autodesk.Revit.DB;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;
using System.Collections.Generic;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Rooms
{
    internal class Room : RoomSm
    {
        public string Id { get; set; } 
        public string Name { get; set; }
        public string Number { get; set; }
        public double PerimeterM { get; set; }
        public double HeightM { get; set; }
        public double AbsoluteHeightMeters { get; set; }
        public double AreaM2 { get; set; }
        public XYZ LocationPointM { get; set; }
    }

    internal class RoomSm
    {
        public string UniqueId { get; set; }
        public string CompartmentId { get; set; }
        public string PurposeId { get; set; }
        public bool IsStairwellOrElevator { get; set; }
        public bool IsRisk { get; set; }
    }

    internal class RoomGeometry
    {
        public string UniqueId { get; set; }
        /// <summary>
        /// Each inner list is one loop of flat coordinates x0, y0, x1, y1 and so on, which
        /// FireSafetySvgBuilder reads in pairs.
        /// </summary>
        public List<List<double>> Bounds { get; set; } = new List< List<double> >();
    }
}
