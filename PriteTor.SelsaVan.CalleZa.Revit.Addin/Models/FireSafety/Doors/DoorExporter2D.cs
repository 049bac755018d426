/*
 * Runs a Revit CustomExporter over a plan view with a DoorExporter2DContext, stores the door and
 * plan geometry it collects on the given LevelGeometries, and then enriches the door data the
 * context produced. Each door is looked up by UniqueId in the documents returned by
 * GetLinkedDocuments, and only the first one holding it as a FamilyInstance is used. From that
 * instance, missing room ids are filled in by phase. They are then reordered so that the room
 * containing the door's bounding-box center is the "to" room. Last, a leaf orientation is derived
 * from the hinge orientation and the offset of that center from the door's location point.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Extensions;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Utils;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Xyz = PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.XYZ;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors;

internal class DoorExporter2D
{
    private double METER_TO_FEET;
    private double FEET_TO_METER;
    private readonly IConstantsProvider constantsProvider;

    public DoorExporter2D(IConstantsProvider constantsProvider)
    {
        this.constantsProvider = constantsProvider;
        METER_TO_FEET = constantsProvider.METER_TO_FEET;
        FEET_TO_METER = constantsProvider.FEET_TO_METER;
    }

    /// <summary>
    /// The export must finish before the context's lists are read. Doors and PlanGeometrySegments
    /// on levelGeometries are replaced by the context's lists, not appended to. The returned list
    /// is the context's DoorData, with its Door objects updated in place.
    /// </summary>
    public List<Door> GetDoorsAndAddDoorAndPlanGeometriesToLevelGeometriesByView(ref LevelGeometries levelGeometries, ViewPlan viewPlan, Document document)
    {
        var doorExporter2DContext = new DoorExporter2DContext(constantsProvider);
        var customExporter = new CustomExporter(document, doorExporter2DContext);
        customExporter.Export(viewPlan);
        
        levelGeometries.Doors = doorExporter2DContext.DoorGeometries;
        levelGeometries.PlanGeometrySegments = doorExporter2DContext.PlanGeometrySegments;
        
        var doors = doorExporter2DContext.DoorData;
        // Only the Door objects are changed here; the list itself is not reassigned.
        GetAndValidateDoorProperties(ref doors, document);
                
        return doors;
    }
    
    private void GetAndValidateDoorProperties(ref List<Door> doors, Document document)
    {
        // Fetched once per call and reused for every door.
        var linkedDocuments = document.GetLinkedDocuments(true, Transform.Identity);

        foreach (var door in doors)
        {
            foreach (var linkedDocument in linkedDocuments)
            {
                var doc = linkedDocument.Document;
                
                var doorElement = doc.GetElement(door.UniqueId);
                // Skips links where the UniqueId is not found or names something other than a
                // family instance.
                if (doorElement is not FamilyInstance doorInstance)
                    continue;
                
                var phases = doc.Phases;

                // ??= keeps ids the export context already set and only fills missing ones.
                door.FromRoomId ??= GetFromRoomId(doorInstance, phases);
                door.ToRoomId ??= GetToRoomId(doorInstance, phases);
                
                // The ids are resolved in the link where the door was found.
                ActualizeDoorRoomIds(door, doorInstance, doc);

                ValidateAndUpdateDoorLeafOrientation(door, doorInstance);
                // Stops after the first link holding the door, so a door found in several links is
                // handled once.
                break;
            }
        }
    }

    /// <summary>
    /// Tries FromRoom first, then each phase from the last index down to 0, returning the first
    /// non-null room id; with three phases it checks indices 2, 1, 0. Returns null when no phase
    /// yields a room.
    /// </summary>
    private string GetFromRoomId(FamilyInstance door, PhaseArray phases)
    {
        // Null phase is safe. Returns value for current phase. Else iterate over all phases in reverse, starting with the newest.
        string fromRoomId = door.FromRoom?.Id.ToString();
        if (fromRoomId != null) return fromRoomId;
                
        for(var i = phases.Size - 1; i >= 0; i--)
        {
            try
            {
                var phase = phases[i];
                
                fromRoomId = door.get_FromRoom(phase)?.Id.ToString();
                if (fromRoomId != null) return fromRoomId;
            }
            catch (Exception)
            {
                // A phase whose lookup throws counts as having no room, and the search goes on
                // with the previous phase.
                fromRoomId = null;
            }

        }
        return fromRoomId;
    }
    /// <summary>
    /// Same search as GetFromRoomId, for the ToRoom side.
    /// </summary>
    private string GetToRoomId(FamilyInstance door, PhaseArray phases)
    {
        // Null phase is safe. Returns value for current phase. Else iterate over all phases in reverse, starting with the newest.
        string toRoomId = door.ToRoom?.Id.ToString();
        if (toRoomId != null) return toRoomId;
                
        for(var i = phases.Size - 1; i >= 0; i--)
        {
            try
            {
                var phase = phases[i];
                
                toRoomId = door.get_ToRoom(phase)?.Id.ToString();
                if (toRoomId != null) return toRoomId;
            }
            catch (Exception)
            {
                toRoomId = null;
            }
        }
        return toRoomId;
    }
    
    /// <summary>
    /// Rewrites both ids from the resolved Room objects, so an id that does not parse as an int or
    /// does not name a Room becomes null. Returns false and leaves both ids untouched only when
    /// neither resolves. Example: from=A, to=B, center inside A gives To=A, From=B.
    /// </summary>
    private bool ActualizeDoorRoomIds(Door door, FamilyInstance doorInstance, Document document)
    {
        var doorBounds = doorInstance.get_BoundingBox(null);
        // Midpoint of the bounding box, in the same document as the rooms tested below.
        var doorCenter = (doorBounds.Min + doorBounds.Max) / 2;

        Room fromRoom = int.TryParse(door.FromRoomId, out var fromRoomIdConverted) ? document.GetElement(new ElementId(fromRoomIdConverted)) as Room : null;
        
        Room toRoom = int.TryParse(door.ToRoomId, out var toRoomIdConverted) ? document.GetElement(new ElementId(toRoomIdConverted)) as Room : null;
        
        if (fromRoom == null && toRoom == null) 
            return false;

        // When the "from" room resolves, only it is tested; the "to" room is never checked in this
        // branch.
        if (fromRoom != null)
        {
            var isDoorCenterInFromRoom = fromRoom.IsPointInRoom(doorCenter);
            if (isDoorCenterInFromRoom)
            {
                door.ToRoomId = fromRoom?.Id.ToString();
                door.FromRoomId = toRoom?.Id.ToString();
            }
            else
            {
                door.ToRoomId = toRoom?.Id.ToString();
                door.FromRoomId = fromRoom?.Id.ToString();
            }
            
            return true;
        }
        
        // Reached only when just the "to" room resolved; if the center is outside it, the ids swap
        // and ToRoomId becomes null.
        var isDoorCenterInToRoom = toRoom.IsPointInRoom(doorCenter);
        if (isDoorCenterInToRoom)
        {
            door.ToRoomId = toRoom?.Id.ToString();
            door.FromRoomId = fromRoom?.Id.ToString();
        }
        else
        {
            door.ToRoomId = fromRoom?.Id.ToString();
            door.FromRoomId = toRoom?.Id.ToString();
        }
        
        return true;
    }

    /// <summary>
    /// Returns false and leaves LeafOrientation unchanged when the door has no point location.
    /// Rotating both points by the negative hinge angle puts the hinge direction on the local X
    /// axis. The sign of the Y offset then tells which side of the hinge line the bounding-box
    /// center lies. Example: hinge (1,0) gives angle 0, and a center 0.3 above the location gives
    /// leaf (0,1).
    /// </summary>
    private bool ValidateAndUpdateDoorLeafOrientation(Door door, FamilyInstance doorInstance)
    {
        var doorLocationPoint = (doorInstance.Location as LocationPoint)?.Point;
        if (doorLocationPoint == null)
        {
            return false;
        }
        var doorLocation = new Xyz()
        {
            X = doorLocationPoint.X,
            Y = doorLocationPoint.Y,
            Z = doorLocationPoint.Z
        };
        
        var doorBounds = doorInstance.get_BoundingBox(null);
        var doorCenter = (doorBounds.Min + doorBounds.Max) / 2;
        var doorCenterTransformed = new Xyz()
        {
            X = doorCenter.X,
            Y = doorCenter.Y,
            Z = doorCenter.Z
        };
        
        // HingeOrientation must be set; its angle comes from Atan2(Y, X).
        var hingeDirection = Math.Atan2(door.HingeOrientation.Y, door.HingeOrientation.X);
        var rotationAngle = hingeDirection * -1;
        doorLocation = GeometryUtils.RotatePoint2D(doorLocation, rotationAngle, constantsProvider.COORDS_ROUNDING_DIGITS);
        doorCenterTransformed = GeometryUtils.RotatePoint2D(doorCenterTransformed, rotationAngle, constantsProvider.COORDS_ROUNDING_DIGITS);
        
        var leafOrientation = new Xyz();
        // Only Y is set, to -1, 0 or 1; 0 happens when both points share the rotated Y, which
        // yields a zero vector.
        leafOrientation.Y = Math.Sign(doorCenterTransformed.Y - doorLocation.Y);
        // Rotating back by the positive angle turns the local side into a direction perpendicular
        // to the hinge in the original axes.
        leafOrientation = GeometryUtils.RotatePoint2D(leafOrientation, rotationAngle * -1, constantsProvider.COORDS_ROUNDING_DIGITS);
        door.LeafOrientation = leafOrientation;
        return true;
    }
}
