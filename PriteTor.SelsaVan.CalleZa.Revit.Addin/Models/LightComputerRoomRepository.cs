/*
 * Builds lighting-calculation room records from Revit spatial elements in a document and,
 * optionally, in its linked documents. It stores the user-editable settings of those records as
 * one dictionary in the root document's info storage, keyed by element UniqueId. GetAllAsync
 * collects the qualifying elements of each document. GetLightComputerRooms pairs each element with
 * its stored settings, or with defaults, and then refreshes the fields taken from the model,
 * converting lengths to meters in root coordinates. PutAsync overwrites stored settings for the
 * given rooms, and ResetAsync deletes entries so later reads fall back to defaults; none of the
 * async methods awaits anything, so all run synchronously.
 */
using Autodesk.Revit.DB;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Extensions;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models
{
    internal class LightComputerRoomRepository : ILightComputerRoomRepository
    {
        private const double DEFAULT_MAINTENANCE_FACTOR = 0.9;
        private const double DEFAULT_UTILIZATION_FACTOR = 0.8;
        private const double DEFAULT_TARGET_ILLUMINANCE_LUX = 500.0;
        /// <summary>
        /// One storage key is shared by the read, write and reset paths, so all three work on the
        /// same dictionary.
        /// </summary>
        private const string LIGHT_COMPUTER_ROOMS_DICTIONARY_STORAGE_KEY = "light_computer_rooms_dictionary";
        /// <summary>
        /// Revit reports lengths in feet, and every length or area read from the model is
        /// multiplied by this factor, or by its square for areas.
        /// </summary>
        private const double FACTOR_FOOT_TO_METER = 0.3048;
        private const double DEFAULT_GRID_SIZE_MM = 600.0;
        private const double DEFAULT_LUMINAIRE_HEIGHT_MM = 2600.0;
        /// <summary>
        /// Used as a millimeter value for MinimalDistanceFromBoundsmm.
        /// </summary>
        private const double DEFAULT_BOUNDS_OFFSET = 350.0;

        private readonly IConstantsProvider constantsProvider;
        private readonly IDocumentInfoStorage documentInfoStorage;

        public LightComputerRoomRepository(IConstantsProvider constantsProvider, IDocumentInfoStorage documentInfoStorage)
        {
            this.constantsProvider = constantsProvider;
            this.documentInfoStorage = documentInfoStorage;
        }

        public async Task<List<ILightComputerRoom>> GetAllAsync(Document rootDocument, bool includeLinkedDocuments, ICollection<ElementId> elementIdsFilter)
        { 
            // Without links, only the root document is processed, and an identity transform leaves
            // its coordinates unchanged.
            var linkedDocuments = includeLinkedDocuments ? 
                DocumentExtensions.GetLinkedDocuments(rootDocument, true, Transform.Identity): 
                new List<LinkedDocumentInformation> { new LinkedDocumentInformation { Document = rootDocument, TransformToRoot = Transform.Identity } };
            
            var result = new List<ILightComputerRoom>();
            foreach (var linkedDocument in linkedDocuments)
            {
                var spatialElements = new FilteredElementCollector(linkedDocument.Document)
                    .WhereElementIsNotElementType()
                    .OfType<SpatialElement>().
                    ToList();

                // A null or empty filter means no filtering; otherwise only elements whose id is
                // in the set are kept.
                if (elementIdsFilter != null && elementIdsFilter.Count > 0)
                    spatialElements = spatialElements.Where(x => elementIdsFilter.Contains(x.Id)).ToList();

                // Drops invalid elements and those with zero area, as unplaced or unenclosed rooms
                // report, as well as elements without a location.
                spatialElements = spatialElements
                    .Where(x => x.IsValidObject && x.Area > 0.0 && x.Location != null)
                    .ToList();

                var lightcomputerRooms = GetLightComputerRooms(rootDocument, spatialElements, linkedDocument);
                result.AddRange(lightcomputerRooms);
            }
            return result;
        }

        public async Task PutAsync(Document rootDocument, IList<ILightComputerRoom> lightcomputerRooms)
        {
            StoreLightComputerRooms(rootDocument, lightcomputerRooms);
        }

        public async Task ResetAsync(Document rootDocument, IList<string> ids)
        {

            // A missing entry yields an empty dictionary, and ids that have no entry are simply
            // skipped.
            var roomsdictionary = documentInfoStorage.Read(rootDocument, LIGHT_COMPUTER_ROOMS_DICTIONARY_STORAGE_KEY, new Dictionary<string, LightComputerRoom>());
            foreach (var id in ids)
            {
                if (roomsdictionary.ContainsKey(id))
                    roomsdictionary.Remove(id);
            }

            // The dictionary is written back even when no id matched.
            documentInfoStorage.Write(rootDocument, LIGHT_COMPUTER_ROOMS_DICTIONARY_STORAGE_KEY, roomsdictionary);
        }

        /// <summary>
        /// Starting settings for rooms with no stored entry: a 600 by 600 mm grid, a 1 by 1 count,
        /// and both user-defined flags off, so neither user value is in force.
        /// </summary>
        private LightComputerRoom CreateDefault() {
            return new LightComputerRoom()
            {
                MaintenanceFactor = DEFAULT_MAINTENANCE_FACTOR,
                UtilizationFactor = DEFAULT_UTILIZATION_FACTOR,
                TargetIlluminanceLux = DEFAULT_TARGET_ILLUMINANCE_LUX,
                IsUserDefinedGridCount = false,
                IsUserDefinedGridSize = false,
                UserDefinedGridSizeXmm = DEFAULT_GRID_SIZE_MM,
                UserDefinedGridSizeYmm = DEFAULT_GRID_SIZE_MM,
                UserDefinedGridCountX = 1,
                UserDefinedGridCountY = 1,
                MinimalDistanceFromBoundsmm = DEFAULT_BOUNDS_OFFSET,
                TargetLuminaireHeightmm = DEFAULT_LUMINAIRE_HEIGHT_MM
            };
        }

        private List<LightComputerRoom> GetLightComputerRooms(Document rootDocument, IList<SpatialElement> spatialElements, LinkedDocumentInformation linkedDocumentInformation)
        {
            var result = new List<LightComputerRoom>();
            // The stored dictionary is read once per call, so once per processed document, not
            // once per room.
            var lightcomputerRoomDictionary = documentInfoStorage.Read<Dictionary<string, LightComputerRoom>>(rootDocument, 
                LIGHT_COMPUTER_ROOMS_DICTIONARY_STORAGE_KEY, new Dictionary<string, LightComputerRoom>());
            // Boundaries are taken at the finish faces of the bounding elements.
            var boundaryOptions = new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish,
                StoreFreeBoundaryFaces = true
            };
            var transformToRootdocumentSpace = linkedDocumentInformation.TransformToRoot; //https://www.revitapidocs.com/2020/0659877b-c31c-f3cc-cf48-c5fc43c627dc.htm
            foreach (var spatialElement in spatialElements)
            {
                // UniqueId is the dictionary key, the same key PutAsync and ResetAsync use.
                var id = spatialElement.UniqueId;
                LightComputerRoom computerRoom = null;
                // A stored entry is reused as the record itself and then updated in place below.
                if (lightcomputerRoomDictionary.ContainsKey(id))
                {
                    computerRoom = lightcomputerRoomDictionary[id];
                }
                else
                {
                    computerRoom = CreateDefault();
                }

                // These fields are always overwritten from the model, so stored values never win;
                // StoreLightComputerRooms also leaves them out.
                computerRoom.Id = spatialElement.UniqueId;
                computerRoom.Name = spatialElement.Name;
                computerRoom.LevelName = spatialElement.Level?.Name;
                // Worked example: 100 ft² × 0.3048 × 0.3048 = about 9.29 m².
                computerRoom.AreaM2 = spatialElement.Area * FACTOR_FOOT_TO_METER * FACTOR_FOOT_TO_METER; // in feet square, 10.7639f;
                computerRoom.PerimeterM = spatialElement.Perimeter * FACTOR_FOOT_TO_METER; // in feet, 3.28084f;
                computerRoom.TypeName = spatialElement.GetType().Name;
                // The document name is the file name without folder or extension; an unsaved
                // document's empty path gives an empty name.
                computerRoom.DocumentName = Path.GetFileNameWithoutExtension(linkedDocumentInformation.Document.PathName);


                var locationpoint = spatialElement.Location as LocationPoint;
                // The room point is moved into root coordinates first, so heights from linked
                // documents are measured from the root origin.
                var pointInRootDocumentSpace = transformToRootdocumentSpace.OfPoint(locationpoint.Point);
                //Elevation means on root document space levels are measured as elevation over the origin
                //Level means on each document the level is measured as height in respecting the current doc origin
                computerRoom.AbsoluteHeightMeters = pointInRootDocumentSpace.Z * FACTOR_FOOT_TO_METER; 
                // Gives one point sequence per boundary loop. The inner sequences are deferred
                // LINQ queries, so tessellation and the transform run when Bounds is enumerated.
                computerRoom.Bounds = spatialElement.GetBoundarySegments(boundaryOptions).Select(group =>
                {
                    return group.SelectMany(segment =>
                    {
                        var tesselatedCurve = segment.GetCurve().Tessellate();
                        // The last tessellated point of a segment is also the first point of the
                        // next segment; for a segment tessellated to A, B, C only A and B are
                        // kept, so each corner appears once.
                        var tesselatedCurveWithoutDuplicatePoint = tesselatedCurve.Take(tesselatedCurve.Count - 1);
                        var boundaryPointsInCurrentDocument = tesselatedCurveWithoutDuplicatePoint //https://thebuildingcoder.typepad.com/blog/2014/11/core-room-wall-location-vs-curve-geometry-tessellation.html
                        .Select(x =>
                        {
                            // Transforms into root coordinates before scaling, and builds this
                            // add-in's own XYZ type in meters, not Revit's.
                            var xyz = transformToRootdocumentSpace.OfPoint(x);
                            return new XYZ()
                            {
                                X = xyz.X * FACTOR_FOOT_TO_METER, //https://thebuildingcoder.typepad.com/blog/2018/01/meet-the-new-kid-simplest-2d-mep.html#1if
                                Y = xyz.Y * FACTOR_FOOT_TO_METER,
                                Z = xyz.Z * FACTOR_FOOT_TO_METER
                            };
                        });
                        return boundaryPointsInCurrentDocument;
                    });
                });

                result.Add(computerRoom);
            }
            return result;
        }

        /// <summary>
        /// Writes only the settings fields of each room into a fresh object; entries for rooms not
        /// in the list stay unchanged.
        /// </summary>
        private void StoreLightComputerRooms(Document rootDocument, IList<ILightComputerRoom> lightComputerRooms)
        {
            var roomsDictionary = documentInfoStorage.Read(rootDocument, 
                LIGHT_COMPUTER_ROOMS_DICTIONARY_STORAGE_KEY, new Dictionary<string, LightComputerRoom>());
            foreach (var viewmodel in lightComputerRooms)
            {
                // Indexer assignment adds a new entry or replaces the old one, so a room listed
                // twice keeps its last settings.
                roomsDictionary[viewmodel.Id] = new LightComputerRoom()
                {
                    //Watch for: Do not overwrite an rooms with "constant" data
                    //like "Id", "Name", "Area", "Perimeter", "TypeName", ...
                    MaintenanceFactor = viewmodel.MaintenanceFactor,
                    TargetIlluminanceLux = viewmodel.TargetIlluminanceLux,
                    TargetLuminaireId = viewmodel.TargetLuminaireId,
                    UtilizationFactor = viewmodel.UtilizationFactor,
                    TargetLuminaireOptionValues = viewmodel.TargetLuminaireOptionValues,
                    IsUserDefinedGridCount = viewmodel.IsUserDefinedGridCount,
                    UserDefinedGridSizeXmm = viewmodel.UserDefinedGridSizeXmm,
                    UserDefinedGridSizeYmm = viewmodel.UserDefinedGridSizeYmm,
                    IsUserDefinedGridSize = viewmodel.IsUserDefinedGridSize,
                    UserDefinedGridCountX = viewmodel.UserDefinedGridCountX,
                    UserDefinedGridCountY = viewmodel.UserDefinedGridCountY,
                    TargetLuminaireHeightmm = viewmodel.TargetLuminaireHeightmm,
                    TargetWorkplaneHeightMeters = viewmodel.TargetWorkplaneHeightMeters,
                    MinimalDistanceFromBoundsmm = viewmodel.MinimalDistanceFromBoundsmm,
                    CalculatedPlacementPoints = viewmodel.CalculatedPlacementPoints,
                    CalculatedPlacementRotationAngleDegrees = viewmodel.CalculatedPlacementRotationAngleDegrees,
                    AdditionalStorage = viewmodel.AdditionalStorage
                };
            }

            documentInfoStorage.Write(rootDocument, 
                LIGHT_COMPUTER_ROOMS_DICTIONARY_STORAGE_KEY, roomsDictionary);
        }
    }
}
