/*
 * Reads rooms and MEP spaces from a Revit document and turns each into a Room model with area,
 * perimeter, height and location in meters, taking position from root coordinates. It also appends
 * the outline of each to a LevelGeometries. User-set room data lives as a UniqueId-keyed
 * dictionary of RoomSm in the root document's storage under one fixed key. Reads merge that data
 * into freshly built rooms, and writes replace whole entries. GetSpatialElementsForRooms is the
 * shared filter used here and by LevelService, so levels and rooms come from the same set of
 * elements.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Extensions;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Utils;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Room = PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Rooms.Room;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Rooms;

internal class RoomService
{
    /// <summary>
    /// The whole stored dictionary lives under this key; reading with a different key would not
    /// find existing data.
    /// </summary>
    private const string FIRE_SAFETY_ROOMS_DICTIONARY_STORAGE_KEY = "FIRE_SAFETY_ROOMS_DICTIONARY_STORAGE_KEY";
    private readonly double FEET_TO_METER;
    private readonly int COORDS_ROUNDING_DIGITS;
    private readonly IDocumentInfoStorage documentInfoStorage;

    public RoomService(IDocumentInfoStorage documentInfoStorage, IConstantsProvider constantsProvider)
    {
        FEET_TO_METER = constantsProvider.FEET_TO_METER;
        COORDS_ROUNDING_DIGITS = constantsProvider.COORDS_ROUNDING_DIGITS;
        this.documentInfoStorage = documentInfoStorage;
    }
    
    /// <summary>
    /// The same options drive the filter in GetSpatialElementsForRooms and the outlines in
    /// GetRoomBounds, so every element that passes the filter yields at least one boundary loop.
    /// </summary>
    private readonly SpatialElementBoundaryOptions roomBoundaryOptions = new()
    {
        SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish,
        StoreFreeBoundaryFaces = true
    };

    /// <summary>
    /// Elements come from the linked document, but stored data is read from the root document. One
    /// outline per room is appended to levelGeometries.Rooms, not replaced, so calling twice for a
    /// level duplicates them. The result and the appended outlines share the same order.
    /// </summary>
    public List<Room> GetAllRoomDataByLevelId(ref LevelGeometries levelGeometries, string levelId, Document rootDocument, LinkedDocumentInformation linkedDocumentInfo)
    {
        var result = new List<Room>();

        var levelSpatialElements = GetSpatialElementsForRooms(linkedDocumentInfo.Document).FindAll(se => se.Level.UniqueId == levelId);

        var storedRoomDataByUniqueIdState = documentInfoStorage.Read(rootDocument, FIRE_SAFETY_ROOMS_DICTIONARY_STORAGE_KEY, new Dictionary<string, RoomSm>());
        
        var transformToRoot = linkedDocumentInfo.TransformToRoot;
        foreach(var spatialElement in levelSpatialElements)
        {
            var room = CreateRoomFromSpatialElement(spatialElement, transformToRoot);
            
            // Rooms without a stored entry keep the Room defaults.
            if (storedRoomDataByUniqueIdState.ContainsKey(room.UniqueId))
            {
                var storedRoomSm = storedRoomDataByUniqueIdState[room.UniqueId];
                MapStoredDataToRoom(room, storedRoomSm);
            }
            
            result.Add(room);

            var planGeometry = new RoomGeometry()
            {
                UniqueId = spatialElement.UniqueId,
                Bounds = GetRoomBounds(spatialElement, transformToRoot),
            };
            levelGeometries.Rooms.Add(planGeometry);
        }

        return result;
    }

    /// <summary>
    /// Read-modify-write of the whole dictionary: each RoomSm replaces any entry with its UniqueId,
    /// and a duplicate in the input means the last one wins. An empty list still writes the
    /// dictionary back unchanged.
    /// </summary>
    public void AddOrUpdateRooms(Document rootDocument, List<RoomSm> rooms)
    {
        // storedRoomsByUniqueId is [UniqueId:RoomSm]
        var storedRoomsByUniqueId = documentInfoStorage.Read(rootDocument, FIRE_SAFETY_ROOMS_DICTIONARY_STORAGE_KEY, new Dictionary<string, RoomSm>());

        foreach (var newRoom in rooms)
        {
            // Update if exists | create new in dictionary otherwise
            storedRoomsByUniqueId[newRoom.UniqueId] = newRoom;
        }

        // Save updated dictionary back to storage
        documentInfoStorage.Write(rootDocument, FIRE_SAFETY_ROOMS_DICTIONARY_STORAGE_KEY, storedRoomsByUniqueId);
    }

    public Dictionary<string, RoomSm> GetStoredRoomData(Document rootDocument)
    {
        return documentInfoStorage.Read(rootDocument, FIRE_SAFETY_ROOMS_DICTIONARY_STORAGE_KEY, new Dictionary<string, RoomSm>());
    }
    
    // # Helpers
    public void MapStoredDataToRoom(Room room, RoomSm roomSm)
    {
        // Copies only these four fields; other Room values come from the model.
        room.CompartmentId = roomSm.CompartmentId;
        room.PurposeId = roomSm.PurposeId;
        room.IsStairwellOrElevator = roomSm.IsStairwellOrElevator;
        room.IsRisk = roomSm.IsRisk;
    }
    
    /// <summary>
    /// Collects non-type elements in the Rooms or MEP Spaces category of class SpatialElement. It
    /// keeps only valid ones with positive area, a non-null Location and at least one boundary
    /// loop, so unplaced or unenclosed rooms are dropped.
    /// </summary>
    public List<SpatialElement> GetSpatialElementsForRooms(Document document)
    {
        var spatialFilter = new LogicalOrFilter
        (
            new List<ElementFilter>
            {
                new ElementCategoryFilter(BuiltInCategory.OST_Rooms),
                new ElementCategoryFilter(BuiltInCategory.OST_MEPSpaces) // Mechanical Equipment -> Mechanical Space if using IFC.
            }
        );

        var unfilteredSpatialElements = new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .WherePasses(spatialFilter)
            .OfClass(typeof(SpatialElement))
            .Cast<SpatialElement>()
            .ToList();
        
        // The property pattern also rejects null entries; boundary segments are computed here and
        // again later in GetRoomBounds.
        return unfilteredSpatialElements.Where(x => x is { IsValidObject: true, Area: > 0} && x.Location != null && x.GetBoundarySegments(roomBoundaryOptions).Count > 0 ).ToList();
    }

    /// <summary>
    /// The keys of levelRoomsByIdState must be UniqueIds, because stored entries are matched
    /// against them. Matching entries are overwritten with a RoomSm holding only the UniqueId, so
    /// the key stays in storage while its data is cleared. Entries for other levels are left alone.
    /// </summary>
    public void ResetAllLevelRooms(Dictionary<string, Room> levelRoomsByIdState, Document rootDocument)
    {
        var storedRoomDataByUniqueIdState = GetStoredRoomData(rootDocument);
        
        // Make a list only containing the IDs of rooms for this level that have stored data that shall be deleted.
        var levelRoomsToBeDeleted = new List<RoomSm>();
        foreach (var storedRoom in storedRoomDataByUniqueIdState.Values)
        {
            if (!levelRoomsByIdState.ContainsKey(storedRoom.UniqueId))
                continue;

            levelRoomsToBeDeleted.Add(new RoomSm()
            {
                UniqueId = storedRoom.UniqueId
            });
        }
        
        // Delete stored room data by overwriting those rooms with an empty object
        AddOrUpdateRooms(rootDocument, levelRoomsToBeDeleted); 
    }

    #region tools
    /// <summary>
    /// Area is scaled by the squared factor: with 0.3048, 100 ft² becomes 9.290304 m² before
    /// rounding. Perimeter and height are scaled once.
    /// </summary>
    private Room CreateRoomFromSpatialElement(SpatialElement spatialElement, Transform transformToRoot)
    {
        var room = new Room()
        {
            Id = spatialElement.Id.ToString(),
            UniqueId = spatialElement.UniqueId,
            Name = spatialElement.Name,
            AreaM2 = Math.Round(spatialElement.Area * FEET_TO_METER * FEET_TO_METER, COORDS_ROUNDING_DIGITS),
            PerimeterM = Math.Round(spatialElement.Perimeter * FEET_TO_METER, COORDS_ROUNDING_DIGITS),
            HeightM = Math.Round(GetRoomHeight(spatialElement) * FEET_TO_METER, COORDS_ROUNDING_DIGITS),
        };
        // The location point is moved into root coordinates, as the outline is.
        var spatialElementLocationPoint = transformToRoot.OfPoint((spatialElement.Location as LocationPoint)!.Point);
        // Same value as LocationPointM.Z below, taken after the transform to root.
        room.AbsoluteHeightMeters = Math.Round(spatialElementLocationPoint.Z * FEET_TO_METER, COORDS_ROUNDING_DIGITS);

        room.LocationPointM = new Models.XYZ
        {
            X = Math.Round(spatialElementLocationPoint.X * FEET_TO_METER, COORDS_ROUNDING_DIGITS),
            Y = Math.Round(spatialElementLocationPoint.Y * FEET_TO_METER, COORDS_ROUNDING_DIGITS),
            Z = Math.Round(spatialElementLocationPoint.Z * FEET_TO_METER, COORDS_ROUNDING_DIGITS)
        };
        try
        {
            room.Number = spatialElement.Number;
        }
        catch (Exception)
        {
            // Mechanical spaces in IFC throws "Number not available for Mechanical spaces". This is an Autodesk limitation. Workaround: Survive and set a generic number.
            room.Number = "SpatialElement.Number threw exception";
        }
        return room;
    }

    // Each bound is a list of segments. The last tessellated point of a segment is the first point of the next one, so it is skipped.
    private List<List<double>> GetRoomBounds(SpatialElement spatialElement, Transform transformToRoot)
    {
        var bounds = new List<List<double>>();

        // One bound per boundary loop, stored flat as x0, y0, x1, y1, … in root coordinates. Z is
        // dropped and values stay unscaled, unlike the room's location. Example: a square of four
        // lines, each tessellated to 2 points, gives 4 points and 8 doubles.
        var boundarySegmentBounds = spatialElement.GetBoundarySegments(roomBoundaryOptions);
        foreach (var boundarySegmentBound in boundarySegmentBounds)
        {
            var bound = new List<double>();
            
            foreach (var boundarySegment in boundarySegmentBound)
            {
                var tessellatedCurve = boundarySegment.GetCurve().Tessellate();
                var tessellatedCurveResult = tessellatedCurve.Take(tessellatedCurve.Count - 1);
                foreach (var tessellatedBoundarySegmentPoint in tessellatedCurveResult)
                {
                    var p = transformToRoot.OfPoint(tessellatedBoundarySegmentPoint);
                    bound.AddRange(new double[] { Math.Round(p.X, COORDS_ROUNDING_DIGITS), Math.Round(p.Y, COORDS_ROUNDING_DIGITS) });
                }
            }
            
            bounds.Add(bound);
        }

        return bounds;
    }

    // # Helpers for SpatialElements
    private double GetRoomHeight(SpatialElement spatialElement)
    {
        // Vertical extent of the element's model bounding box in internal units; the caller
        // converts it to meters.
        var boundingBoxXYZ = spatialElement.get_BoundingBox(null);
        var maxPoint = boundingBoxXYZ.Max;
        var minPoint = boundingBoxXYZ.Min;
        return maxPoint.Z - minPoint.Z; // exact enough
    }
    #endregion
}
