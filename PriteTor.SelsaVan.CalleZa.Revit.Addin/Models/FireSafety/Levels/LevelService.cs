/*
 * Builds level entries keyed by level UniqueId from the levels of the rooms and spaces that
 * RoomService.GetSpatialElementsForRooms accepts. A level with no such spatial element gets no
 * entry.
 */
using Autodesk.Revit.DB;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Extensions;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Rooms;
using PriteTor.SelsaVan.CalleZa.Revit.Models;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;

internal class LevelService
{
    private readonly int COORDS_ROUNDING_DIGITS;
    private readonly IDocumentInfoStorage documentInfoStorage;
    private readonly RoomService roomService;

    public LevelService(IDocumentInfoStorage documentInfoStorage, IConstantsProvider constantsProvider, RoomService roomService)
    {
        COORDS_ROUNDING_DIGITS = constantsProvider.COORDS_ROUNDING_DIGITS;
        this.documentInfoStorage = documentInfoStorage;
        this.roomService = roomService;
    }

    /// <summary>
    /// Adds an entry only for a level not yet in the map, so an entry already present, for instance
    /// from an earlier document, keeps its title and path. The dictionary is mutated in place and
    /// the ref is never reassigned. Elevation is rounded but stays in the document's internal
    /// units.
    /// </summary>
    public void GetAllLevelDataByRooms(ref Dictionary<string, LevelData> levelDataById, Document document)
    {
        var spatialElements = roomService.GetSpatialElementsForRooms(document);

        foreach (var spatialElement in spatialElements)
        {
            var levelId = spatialElement.Level.UniqueId;

            if (!levelDataById.TryGetValue(levelId, out LevelData levelData))
            {
                levelData = new LevelData()
                {
                    UniqueId = levelId,
                    Name = spatialElement.Level.Name,
                    Elevation = Math.Round(spatialElement.Level.Elevation, COORDS_ROUNDING_DIGITS),
                    DocumentTitle = spatialElement.Document.Title,
                    DocumentPath = spatialElement.Document.PathName,
                };
                levelDataById[levelId] = levelData;
            }
        }
    }
}
