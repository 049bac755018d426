/*
 * Holds one exported door on top of DoorSm's UniqueId and escape flag: its ids and names, the room
 * ids on each side, a location point, leaf and hinge orientation vectors, and the wall thickness.
 */
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors;
using Xyz = PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.XYZ;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors;

internal class Door : DoorSm
{
    public string Id { get; set; }
    public string FamilyName { get; set; }
    public string Name { get; set; }
    public string FromRoomId { get; set; }
    public string ToRoomId { get; set; }
    public Xyz LocationPointM { get; set; }
    public Xyz LeafOrientation { get; set; }
    public Xyz HingeOrientation { get; set; }
    public double WallThickness_MM { get; set; }
}
