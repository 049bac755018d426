/*
 * Builds door data for a level by creating a temporary floor plan in the root document and
 * exporting it through DoorExporter2D. It then merges in per-door flags kept in
 * IDocumentInfoStorage. Stored door records sit under one key, in a dictionary keyed by door
 * UniqueId. The export path changes the document: it duplicates a view family type, may create a
 * level, creates a view, regenerates and deletes the type. Because of this, it needs a Revit
 * transaction open around it.
 */
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;
using PriteTor.SelsaVan.CalleZa.Revit.Models;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors
{
    internal class DoorService
    {
        private const string FIRE_SAFETY_DOORS_DICTIONARY_STORAGE_KEY = "FIRE_SAFETY_DOORS_DICTIONARY_STORAGE_KEY";

        private readonly IDocumentInfoStorage documentInfoStorage;
        private readonly DoorExporter2D doorExporter2D;

        public DoorService(IDocumentInfoStorage documentInfoStorage, DoorExporter2D doorExporter2D)
        {
            this.documentInfoStorage = documentInfoStorage;
            this.doorExporter2D = doorExporter2D;
        }

        /// <summary>
        /// The order matters: the new plan needs its graphics set and the document regenerated
        /// before the exporter walks it. Stored flags are applied only after the door list exists.
        /// </summary>
        public List<Door> GetAllDoorDataAndPlanGeometriesByLevel(ref LevelGeometries levelGeometries, LevelData levelData, Document rootDocument)
        {
            var newViewFamilyTypeId = CreateDefaultViewFamilyTypeId(rootDocument);
            var level = GetOrCreateLevelInRootDocument(rootDocument, levelData);
            var floorPlan = ViewPlan.Create(rootDocument, newViewFamilyTypeId, level.Id);
            SetFloorPlanGraphics(floorPlan);
            rootDocument.Regenerate();

            var doorData = doorExporter2D.GetDoorsAndAddDoorAndPlanGeometriesToLevelGeometriesByView(ref levelGeometries, floorPlan, rootDocument);


            GetDoorData(rootDocument, ref doorData);

            rootDocument.Delete(newViewFamilyTypeId);

            return doorData;
        }

        /// <summary>
        /// Entries already stored but absent from doors are kept. When two entries in doors share a
        /// UniqueId, the later one wins.
        /// </summary>
        public void AddOrUpdateDoors(Document rootDocument, List<DoorSm> doors)
        {
            var dictionary = documentInfoStorage.Read<Dictionary<string, DoorSm>>(rootDocument, FIRE_SAFETY_DOORS_DICTIONARY_STORAGE_KEY, new Dictionary<string, DoorSm>());

            foreach (var doorSm in doors)
            {
                dictionary[doorSm.UniqueId] = doorSm;
            }

            documentInfoStorage.Write(rootDocument, FIRE_SAFETY_DOORS_DICTIONARY_STORAGE_KEY, dictionary);
        }

        public Dictionary<string, DoorSm> GetStoredDoorData(Document rootDocument)
        {
            return documentInfoStorage.Read<Dictionary<string, DoorSm>>(rootDocument, FIRE_SAFETY_DOORS_DICTIONARY_STORAGE_KEY, new Dictionary<string, DoorSm>());
        }

        /// <summary>
        /// Only IsEscapeDoor is carried from the stored record onto the exported door.
        /// </summary>
        public void MapStoredDataToDoor(Door door, DoorSm doorSm)
        {
            door.IsEscapeDoor = doorSm.IsEscapeDoor;
        }

        /// <summary>
        /// First throws if the document has no floor plan view family type. Clearing
        /// DefaultTemplateId means the plan created from this duplicate gets no view template
        /// applied.
        /// </summary>
        private ElementId CreateDefaultViewFamilyTypeId(Document document)
        {
            var defaultViewFamilyType = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .Where(vft => vft.ViewFamily == ViewFamily.FloorPlan)
                .First()
                .Duplicate("new default") as ViewFamilyType;

            defaultViewFamilyType.DefaultTemplateId = ElementId.InvalidElementId;

            return defaultViewFamilyType.Id;
        }

        /// <summary>
        /// The level is found by the UniqueId stored in levelData. If no level has that id, a new
        /// level is created at the stored elevation and left in the document.
        /// </summary>
        private Level GetOrCreateLevelInRootDocument(Document rootDocument, LevelData levelData)
        {
            var level = rootDocument.GetElement(levelData.UniqueId) as Level;
            if (level != null) return level;

            level = Level.Create(rootDocument, levelData.Elevation);
            return level;
        }

        /// <summary>
        /// Doors with no stored record keep the values set by the exporter.
        /// </summary>
        private void GetDoorData(Document rootDocument, ref List<Door> doors)
        {
            var doorByIdDictionary = documentInfoStorage.Read<Dictionary<string, DoorSm>>(rootDocument, FIRE_SAFETY_DOORS_DICTIONARY_STORAGE_KEY, new Dictionary<string, DoorSm>());

            foreach (var door in doors)
            {
                if (!doorByIdDictionary.ContainsKey(door.UniqueId)) continue;

                var doorSm = doorByIdDictionary[door.UniqueId];
                MapStoredDataToDoor(door, doorSm);
            }
        }

        /// <summary>
        /// Coarse detail with shaded edges sets how the plan is drawn. Planting and topography are
        /// hidden, so their lines stay out of the exported plan line work.
        /// </summary>
        private void SetFloorPlanGraphics(ViewPlan floorPlan)
        {
            var document = floorPlan.Document;

            floorPlan.DetailLevel = ViewDetailLevel.Coarse;
            floorPlan.DisplayStyle = DisplayStyle.ShadingWithEdges;
            floorPlan.Discipline = ViewDiscipline.Architectural;
            floorPlan.SunlightIntensity = 85;

            var planting = Category.GetCategory(document, BuiltInCategory.OST_Planting);
            floorPlan.SetCategoryHidden(planting.Id, true);

            var topography = Category.GetCategory(document, BuiltInCategory.OST_Topography);
            floorPlan.SetCategoryHidden(topography.Id, true);
        }
    }
}
