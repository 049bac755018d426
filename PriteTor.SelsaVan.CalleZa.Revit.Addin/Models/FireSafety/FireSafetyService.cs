/*
 * Holds an in-memory snapshot of fire-safety data for a Revit model and keeps it in step with what
 * the level, room, door and compartment services store in the document. LoadLevelData must run
 * first: it replaces the state with level data from the root document and, if asked, its linked
 * documents. LoadLevelDataAndGeometriesById then fills rooms, doors, geometries and compartments
 * for one level, and that level becomes the active one that compartment and reset calls are
 * checked against. Each write method hands the change to its service and then re-reads the stored
 * data into the state under a shared lock. A state object can also be written out as SVG or
 * indented JSON through FileWriter.
 */
using Autodesk.Revit.DB;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Extensions;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Compartments;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Rooms;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety
{
    internal class FireSafetyService
    {
        /// <summary>
        /// LoadLevelData replaces this object, while the other methods change its properties in
        /// place; getters hand out its dictionaries directly, so callers see later refreshes.
        /// </summary>
        private FireSafetyState state = new FireSafetyState();
        /// <summary>
        /// Serializes the writes that the load and refresh methods make to state and its
        /// dictionaries.
        /// </summary>
        private readonly object stateLock = new object();
        private IDocumentInfoStorage documentInfoStorage;

        private readonly LevelService levelService;
        private readonly RoomService roomService;
        private readonly DoorService doorService;
        private readonly CompartmentService compartmentService;
        private readonly FireSafetySvgBuilder levelDataSvgBuilder;
        private readonly FileWriter fileWriter;

        /// <summary>
        /// Key under which the device-id-to-family dictionary is kept in the document through
        /// IDocumentInfoStorage; the merge write and the refresh read both use it.
        /// </summary>
        private const string FIRE_SAFETY_REVIT_FAMILY_DICTIONARY_STORAGE_KEY = "FIRE_SAFETY_REVIT_FAMILY_DICTIONARY_STORAGE_KEY";

        public FireSafetyService(
            IDocumentInfoStorage documentInfoStorage,
            LevelService levelService,
            RoomService roomService,
            DoorService doorService,
            CompartmentService compartmentService,
            FireSafetySvgBuilder levelDataSvgBuilder,
            FileWriter fileWriter)
        {
            this.documentInfoStorage = documentInfoStorage;

            this.levelService = levelService;
            this.roomService = roomService;
            this.doorService = doorService;
            this.compartmentService = compartmentService;
            this.levelDataSvgBuilder = levelDataSvgBuilder;
            this.fileWriter = fileWriter;
        }
        /// <summary>
        /// Loads all <see cref="LevelData"/> of the provided <see cref="Document"/> and makes it available for access through <see cref="FireSafetyService"/>.
        /// </summary>
        /// <param name="rootDocument"></param>
        /// <exception cref="Exception"></exception>
        public FireSafetyState LoadLevelData(Document rootDocument, bool includeLinkedDocuments)
        {
            IList<LinkedDocumentInformation> linkedDocuments;
            // Without linked documents, the root document alone is wrapped with an identity
            // transform, so the loop below handles both cases the same way.
            if (!includeLinkedDocuments)
            {
                linkedDocuments =
                     new List<LinkedDocumentInformation>()
                     {
                          new LinkedDocumentInformation(){Document = rootDocument, TransformToRoot = Transform.Identity },
                     };
            }
            else
            {
                linkedDocuments =
                     rootDocument
                     .GetLinkedDocuments(true, Transform.Identity);
            }

            // One dictionary is passed by ref to each document's call, so levels from all
            // documents collect in a single map keyed by level id.
            var levelDataByIdDictionary = new Dictionary<string, LevelData>();
            foreach (var linkedDocument in linkedDocuments)
            {
                levelService.GetAllLevelDataByRooms(ref levelDataByIdDictionary, linkedDocument.Document);
            }

            lock (stateLock)
            {
                // Because a new object is assigned, rooms, doors, geometries and compartments of a
                // previously loaded level are dropped; LevelGeometries becomes null, so
                // compartment and reset calls fail validation until a level is loaded again.
                this.state = new FireSafetyState //re-instance; Do not clear content!
                {
                    LevelDataById = levelDataByIdDictionary
                };
            }

            // The family dictionary is read from the root document only, whether or not linked
            // documents were included.
            RefreshRevitFamilyByDeviceIdState(rootDocument);
            return this.state;
        }
        /// <summary>
        /// Loads all Data and Geometries needed for Compartimenation and fireSafety.
        /// </summary>
        public FireSafetyState LoadLevelDataAndGeometriesById(Document rootDocument, string levelId)
        {
            // First throws InvalidOperationException if LoadLevelData has not loaded a level with
            // this id.
            var levelData = state.LevelDataById.Values.First(ld => ld.UniqueId == levelId);
            // The level's document is matched by title; Single throws if no linked document, or
            // more than one, has that title.
            var levelLinkedDocument = rootDocument
                .GetLinkedDocuments(true, Transform.Identity)
                .Single(dInfo => dInfo.Document.Title == levelData.DocumentTitle);

            // The same LevelGeometries object is passed by ref to the room and door services so
            // both can add to it before it is stored.
            var levelGeometries = new LevelGeometries() { UniqueId = levelId };
            var rooms = roomService
                    .GetAllRoomDataByLevelId(ref levelGeometries, levelId, rootDocument, levelLinkedDocument);

            var doors = doorService.GetAllDoorDataAndPlanGeometriesByLevel(
                ref levelGeometries,
                levelData,
                rootDocument);

            var allCompartmentsOfLevel = compartmentService.GetCompartmentByIdDictionaryByLevelId(rootDocument, levelId);

            lock (stateLock)
            {
                // ToDictionary throws ArgumentException on a duplicate UniqueId; assigning
                // LevelGeometries here makes levelId the active level for the validation methods.
                state.RoomsById = rooms.ToDictionary(room => room.UniqueId);
                state.DoorsById = doors.ToDictionary(door => door.UniqueId);
                state.LevelGeometries = levelGeometries;
            }

            RefreshCompartmentsState(rootDocument, levelId);
            RefreshRevitFamilyByDeviceIdState(rootDocument);

            return state;
        }

        public void AddOrUpdateDoors(Document rootDocument, List<DoorSm> doors)
        {
            // After saving, stored data are mapped onto Door objects already in state; doors
            // outside the loaded level are not added.
            doorService.AddOrUpdateDoors(rootDocument, doors);
            this.RefreshDoorsState(rootDocument);
        }
        public void AddOrUpdateRooms(Document rootDocument, List<RoomSm> rooms)
        {
            roomService.AddOrUpdateRooms(rootDocument, rooms);
            this.RefreshRoomsState(rootDocument);
        }
        /// <summary>
        /// Adds or updates a <see cref="CompartmentSm"/>.
        /// </summary>
        /// <param name="rootDocument"></param>
        /// <param name="compartment">Compartment must reference the <see cref="LevelData"/> (in <see cref="CompartmentSm.LevelUniqueId"/>) that is active in <see cref="FireSafetyService"/> state.</param>
        public void AddOrUpdateCompartment(Document rootDocument, CompartmentSm compartment)
        {
            // Checking first means a compartment for another level is rejected with
            // ArgumentException before anything is written to the document.
            ValidateCompartmentActionLevelId(compartment);
            compartmentService.AddOrUpdateCompartment(rootDocument, compartment);
            this.RefreshCompartmentsState(rootDocument, compartment.LevelUniqueId);
        }
        /// <summary>
        /// Removes a <see cref="CompartmentSm"/>.
        /// </summary>
        /// <param name="rootDocument"></param>
        /// <param name="compartment">Compartment must reference the <see cref="LevelData"/> (in <see cref="CompartmentSm.LevelUniqueId"/>) that is active in <see cref="FireSafetyService"/> state.</param>
        public void RemoveCompartment(Document rootDocument, CompartmentSm compartment)
        {
            ValidateCompartmentActionLevelId(compartment);
            compartmentService.RemoveCompartment(rootDocument, compartment);
            this.RefreshCompartmentsState(rootDocument, compartment.LevelUniqueId);
        }
        /// <summary>
        /// Merges into the stored dictionary: existing keys are kept, incoming keys overwrite.
        /// Example: stored {A:F1, B:F2} plus input {B:F3, C:F4} gives {A:F1, B:F3, C:F4}, which is
        /// written back whole and then re-read into state.
        /// </summary>
        public void AddOrUpdateManyRevitFamilyByDeviceId(Document document, Dictionary<string, string> revitFamilyByDeviceId)
        {
            var storageKey = FIRE_SAFETY_REVIT_FAMILY_DICTIONARY_STORAGE_KEY;
            var revitFamilyByDeviceIdDict = documentInfoStorage.Read(document, storageKey, new Dictionary<string, string>());
            foreach (var kv in revitFamilyByDeviceId)
            {
                revitFamilyByDeviceIdDict[kv.Key] = kv.Value;
            }

            documentInfoStorage.Write(document, storageKey, revitFamilyByDeviceIdDict);
            this.RefreshRevitFamilyByDeviceIdState(document);
        }

        /// <summary>
        /// Each getter returns the state's own dictionary, not a copy, so changes made by a caller
        /// alter the service state.
        /// </summary>
        public Dictionary<string, Door> GetAllDoorByIdData()
        {
            return state.DoorsById;
        }
        public Dictionary<string, Room> GetAllRoomByIdData()
        {
            return state.RoomsById;
        }
        public Dictionary<string, CompartmentSm> GetAllCompartmentByIdData()
        {
            return state.CompartmentById;
        }
        public Dictionary<string, string> GetAllRevitFamilyByDeviceIdData()
        {
            return state.RevitFamilyByDeviceId;
        }
        
        /// <summary>
        /// Resets all <see cref="Room"/>s and <see cref="CompartmentSm"/>s of the provided levelId.
        /// </summary>
        /// <param name="levelUniqueId"></param>
        /// <param name="rootDocument"></param>
        /// <exception cref="ArgumentException"></exception>
        public void ResetLevelRoomsAndCompartments(string levelUniqueId, Document rootDocument)
        {
            // After validation, state.RoomsById holds the rooms of this level, which is why it is
            // passed as the set to reset; rooms are reset and refreshed before compartments are
            // removed and refreshed.
            ValidateLevelActionLevelId(levelUniqueId);

            roomService.ResetAllLevelRooms(state.RoomsById, rootDocument);
            RefreshRoomsState(rootDocument);

            compartmentService.RemoveAllLevelCompartments(levelUniqueId, rootDocument);
            RefreshCompartmentsState(rootDocument, levelUniqueId);
        }

        public void ExportFireSafetyDataToSvg(FireSafetyState fireSafetyState)
        {
            var svgText = levelDataSvgBuilder.GetLevelGeometrySvg(fireSafetyState.LevelGeometries, fireSafetyState);
            // The dictionary indexer throws KeyNotFoundException if the active level id is missing
            // from LevelDataById, and a null LevelGeometries throws NullReferenceException.
            var levelName = fireSafetyState.LevelDataById[fireSafetyState.LevelGeometries.UniqueId].Name;
            fileWriter.WriteSvgFile(svgText, levelName);
        }
        public void ExportFireSafetyDataToJson(FireSafetyState fireSafetyState)
        {
            var levelName = fireSafetyState.LevelDataById[fireSafetyState.LevelGeometries.UniqueId].Name;
            // For a level named Ground the postfix is fireSafetyState-Ground.
            var fileNamePostFix = $"fireSafetyState-{levelName}";
            fileWriter.WriteJsonFile(fireSafetyState, fileNamePostFix, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Only doors already in state are updated; stored entries for other doors are ignored, and
        /// doors without stored data keep their current values.
        /// </summary>
        private void RefreshDoorsState(Document rootDocument)
        {
            var doorDataStoredByDoorId = doorService.GetStoredDoorData(rootDocument);
            lock (stateLock)
            {
                foreach (var door in state.DoorsById.Values)
                {
                    if (!doorDataStoredByDoorId.ContainsKey(door.UniqueId))
                    {
                        continue;
                    }

                    var doorSm = doorDataStoredByDoorId[door.UniqueId];
                    doorService.MapStoredDataToDoor(door, doorSm);
                }
            }
        }
        /// <summary>
        /// Works like RefreshDoorsState: stored room data are mapped onto matching Room objects in
        /// place, and unmatched rooms are left unchanged.
        /// </summary>
        private void RefreshRoomsState(Document rootDocument)
        {
            var roomDataStoredByRoomId = roomService.GetStoredRoomData(rootDocument);
            lock (stateLock)
            {
                foreach (var room in state.RoomsById.Values)
                {
                    if (!roomDataStoredByRoomId.ContainsKey(room.UniqueId))
                    {
                        continue;
                    }

                    var roomSm = roomDataStoredByRoomId[room.UniqueId];
                    roomService.MapStoredDataToRoom(room, roomSm);
                }
            }
        }
        /// <summary>
        /// Replaces the compartment dictionary wholesale, so compartments removed from storage also
        /// disappear from state.
        /// </summary>
        private void RefreshCompartmentsState(Document rootDocument, string levelId)
        {
            var allCompartmentsOfLevel = compartmentService.GetCompartmentByIdDictionaryByLevelId(rootDocument, levelId);
            lock (stateLock)
            {
                state.CompartmentById = allCompartmentsOfLevel;
            }
        }
        private void RefreshRevitFamilyByDeviceIdState(Document rootDocument)
        {
            // When nothing is stored under the key, the empty dictionary given as default becomes
            // the state value.
            var revitFamilyByDeviceId = documentInfoStorage.Read(rootDocument, FIRE_SAFETY_REVIT_FAMILY_DICTIONARY_STORAGE_KEY, new Dictionary<string, string>());
            lock (stateLock)
            {
                state.RevitFamilyByDeviceId = revitFamilyByDeviceId;
            }
        }

        private void ValidateCompartmentActionLevelId(CompartmentSm compartment)
        {
            // The active level is the one whose geometries were last loaded; when none is loaded
            // the right side is null, so any non-null level id fails.
            if (compartment.LevelUniqueId != state.LevelGeometries?.UniqueId)
            {
                throw new ArgumentException($"Compartment.{nameof(CompartmentSm.LevelUniqueId)} ({compartment.LevelUniqueId}) " +
                    $"\ndoes not match active LevelUniqueId ({state.LevelGeometries?.UniqueId})");
            }
        }
        private void ValidateLevelActionLevelId(string levelUniqueId)
        {
            if (levelUniqueId != state.LevelGeometries?.UniqueId)
            {
                throw new ArgumentException($"LevelUniqueId ({levelUniqueId}) " +
                    $"\ndoes not match active LevelUniqueId ({state.LevelGeometries?.UniqueId})");
            }
        }
    }

    /// <summary>
    /// The dictionaries start empty, so getters return empty maps before any load; LevelGeometries
    /// stays null until a level is loaded.
    /// </summary>
    internal class FireSafetyState
    {
        /// <summary>
        /// Uses the same labels defined in <see cref="LevelData.UniqueId"/>.
        /// </summary>
        public Dictionary<string, LevelData> LevelDataById { get; set; } = new Dictionary<string, LevelData>();
        public LevelGeometries LevelGeometries { get; set; }
        public Dictionary<string, Room> RoomsById { get; set; } = new Dictionary<string, Room>();
        public Dictionary<string, Door> DoorsById { get; set; } = new Dictionary<string, Door>();
        public Dictionary<string, CompartmentSm> CompartmentById { get; set; } = new Dictionary<string, CompartmentSm>();
        public Dictionary<string, string> RevitFamilyByDeviceId { get; set; } = new Dictionary<string, string>();


    }
}
