// Stand-in only (no Revit counterpart): reads the stand-in's model files and family files, both
// JSON text, lengths in feet. A model file holds levels, walls, rooms, doors, links to other model
// files, a selection and stored entities; see stubs/RevitHost/sample for an example.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Open builds a Document from a model file. It first passes the largest "id" found anywhere in
    /// the JSON to ReserveIds, then adds a fixed project info, phase and floor-plan view type.
    /// Levels are read before walls, rooms and doors, because those look up their level's elevation
    /// by id (0 when there is none), and a door finds its host wall by id. Door families and types
    /// are created on first use, and each link opens its file recursively, relative to the linking
    /// file's folder. LoadFamily returns null for text that is not JSON, an unknown category, or no
    /// types.
    /// </summary>
    internal static class ModelFile
    {
        public static Document Open(Application application, string path)
        {
            path = Path.GetFullPath(path);
            var json = JObject.Parse(File.ReadAllText(path));
            var doc = new Document(application, path);
            doc.ReserveIds(json.Descendants().OfType<JProperty>().Where(p => p.Name == "id").Select(p => (int)p.Value).DefaultIfEmpty(0).Max());
            doc.Elements.Add(new ProjectInfo(doc));
            doc.Elements.Add(new Phase(doc, "New Construction"));
            doc.Elements.Add(new ViewFamilyType(doc, "Floor Plan", ViewFamily.FloorPlan));
            foreach (var level in Items(json, "levels"))
                Put(doc, new Level(doc, (string)level["name"], (double)level["elevation"]), level);
            foreach (var wall in Items(json, "walls"))
            {
                var z = Elevation(doc, wall);
                Put(doc, new Wall(doc, Point(wall["start"], z), Point(wall["end"], z), (double)wall["width"], (double)wall["height"]), wall);
            }
            foreach (var room in Items(json, "rooms"))
            {
                var z = Elevation(doc, room);
                var loops = Items(room, "boundary").Select(loop => loop.Select(p => Point(p, z)).ToList()).ToList();
                var element = new Room(doc, (string)room["name"], loops) { Number = (string)room["number"], Height = (double)room["height"], LevelId = Id(room["level"]) };
                if (room["location"] != null) element.Location = new LocationPoint { Point = Point(room["location"], z) };
                Put(doc, element, room);
            }
            foreach (var door in Items(json, "doors"))
            {
                var family = doc.Elements.OfType<Family>().FirstOrDefault(f => f.Name == (string)door["family"])
                    ?? Put(doc, new Family(doc, (string)door["family"], BuiltInCategory.OST_Doors), null);
                var symbol = doc.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.Family == family && s.Name == (string)door["type"])
                    ?? Put(doc, new FamilySymbol(family, (string)door["type"]), null);
                Put(doc, new FamilyInstance(symbol, Point(door["location"], Elevation(doc, door)))
                {
                    Host = doc.GetElement(Id(door["host"])),
                    FacingOrientation = Point(door["facing"], 0),
                    HandOrientation = Point(door["hand"], 0),
                    FromRoomId = Id(door["from"]),
                    ToRoomId = Id(door["to"]),
                    Box = door["min"] == null ? null : new BoundingBoxXYZ { Min = Point(door["min"], 0), Max = Point(door["max"], 0) },
                }, door);
            }
            foreach (var link in Items(json, "links"))
            {
                var linkDocument = Open(application, Path.Combine(Path.GetDirectoryName(path), (string)link["path"]));
                Put(doc, new RevitLinkInstance(doc, linkDocument, Transform.CreateTranslation(Point(link["translation"], 0))), link);
            }
            doc.StartSelection = Items(json, "selection").Select(Id).ToList();
            // Stored entities of the project information: schema GUID, field name, then the map;
            // a value that isn't a string is kept as its JSON text.
            foreach (var schema in (json["storage"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var entity = new Entity(new Guid(schema.Name));
                foreach (var field in ((JObject)schema.Value).Properties())
                    entity.Set<IDictionary<string, string>>(field.Name, ((JObject)field.Value).Properties()
                        .ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None)));
                doc.ProjectInformation.Store(entity);
            }
            return doc;
        }

        /// <summary>
        /// A family file: its category, its types, and its type and instance parameters (name,
        /// storage, parameterType, builtIn id, value in internal units). Anything else loads nothing.
        /// </summary>
        public static Family LoadFamily(Document doc, string path)
        {
            JObject json;
            try { json = JObject.Parse(File.ReadAllText(path)); }
            catch (JsonException) { return null; }
            if (!Enum.TryParse((string)json["category"], out BuiltInCategory category) || !Items(json, "types").Any()) return null;

            var family = doc.Add(new Family(doc, Path.GetFileNameWithoutExtension(path), category));
            family.InstanceParameters.AddRange(Parameters(family, json["instanceParameters"]));
            foreach (var type in Items(json, "types"))
            {
                var symbol = doc.Add(new FamilySymbol(family, (string)type));
                symbol.Parameters.AddRange(Parameters(symbol, json["typeParameters"]));
            }
            return family;
        }

        private static IEnumerable<Parameter> Parameters(Element owner, JToken definitions) => (definitions ?? new JArray()).Select(p =>
        {
            var storage = (StorageType)Enum.Parse(typeof(StorageType), (string)p["storage"]);
            object value = storage switch { StorageType.Double => (double)p["value"], StorageType.Integer => (int)p["value"], _ => (string)p["value"] };
            var definition = new Definition { Name = (string)p["name"], ParameterType = (ParameterType)((int?)p["parameterType"] ?? 0) };
            return new Parameter(owner, definition, new ElementId((int?)p["builtIn"] ?? -1), storage, value);
        }).ToList();

        private static IEnumerable<JToken> Items(JToken json, string name) => json[name] ?? new JArray();
        private static ElementId Id(JToken id) => id == null || id.Type == JTokenType.Null ? ElementId.InvalidElementId : new ElementId((int)id);
        private static double Elevation(Document doc, JToken item) => (doc.GetElement(Id(item["level"])) as Level)?.Elevation ?? 0;
        private static XYZ Point(JToken p, double z) => new XYZ((double)p[0], (double)p[1], p.Count() > 2 ? (double)p[2] : z);

        private static T Put<T>(Document doc, T element, JToken item) where T : Element
        {
            if (item?["id"] != null) element.Id = new ElementId((int)item["id"]);
            doc.Elements.Add(element);
            return element;
        }
    }
}
