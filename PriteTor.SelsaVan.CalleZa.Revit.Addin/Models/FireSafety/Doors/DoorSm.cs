/*
 * Holds a door's UniqueId and whether it is marked an escape door.
 */
namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors;

internal class DoorSm
{
    public string UniqueId { get; set; }
    public bool IsEscapeDoor { get; set; }
}
