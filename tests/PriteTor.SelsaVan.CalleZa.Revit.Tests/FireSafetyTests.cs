/*
 * These tests drive the add-in's fire-safety tasks through a test host by task name and check the
 * JSON each one answers. They also cover the SVG builder and the file writer directly. Most tests
 * first call GetLevelDataTask and then GetLevelDataAndGeometriesTask for one level. The level
 * loaded last is the active one, and the remove and reset tasks accept only that level. Settings
 * are changed through disposable scopes, so they are put back when the test ends. The export and
 * writer tests delete the files they create.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Rooms;
using Xunit;

namespace PriteTor.SelsaVan.CalleZa.Revit.Tests
{
    public class FireSafetyTests
    {
        /// <summary>
        /// Unique ids of the two sample levels. The tests expect Level1 to have elevation 10 and to
        /// hold room sample-00000017 in compartment c3.
        /// </summary>
        private const string Level0 = "sample-00000001", Level1 = "sample-00000002";

        /// <summary>
        /// Asks for the level list and then for one level's geometries, which is the order the
        /// tests rely on, and returns only the payload. The level named here becomes the active one
        /// for the remove and reset tasks.
        /// </summary>
        private static JToken LoadLevel(Host host, string levelId)
        {
            host.Result("GetLevelDataTask", new { });
            return host.Result("GetLevelDataAndGeometriesTask", new { LevelId = levelId })["payload"];
        }

        [Fact]
        public void LevelDataListsLevelsHoldingRoomsInTheDocumentAndLinks()
        {
            using var host = new Host();
            var payload = host.Result("GetLevelDataTask", new { })["payload"];

            var levels = (JObject)payload["LevelDataById"];
            // The host document's levels come before the link's level, so the expected order is
            // fixed. Only levels that hold rooms are listed.
            Assert.Equal(new[] { "Level 0", "Level 1", "Link Level 0" }, levels.Properties().Select(l => (string)l.Value["Name"]).ToArray());
            Assert.Equal(10, (double)levels[Level1]["Elevation"]);
            Assert.Equal("link", (string)levels["link-0000000b"]["DocumentTitle"]);
            Assert.Equal("SmokeDetector", (string)payload["RevitFamilyByDeviceId"]["smoke-detector"]);
        }

        [Fact]
        public void LevelGeometriesFindRoomsDoorsAndPlanSegmentsAndLeaveTheModelAsItWas()
        {
            using var host = new Host();
            // The element count is taken before the request, so the later check proves the request
            // neither adds nor deletes elements.
            var elementCount = host.All<Element>().Count;

            var payload = LoadLevel(host, Level0);

            Assert.Equal(new[] { "sample-00000015", "sample-00000016" }, ((JObject)payload["RoomsById"]).Properties().Select(p => p.Name).ToArray());
            Assert.Equal("c1", (string)payload["RoomsById"]["sample-00000015"]["CompartmentId"]);
            var door = payload["DoorsById"]["sample-0000001f"];
            Assert.Equal(("21", "22"), ((string)door["FromRoomId"], (string)door["ToRoomId"]));
            Assert.Equal(1, (double)door["LeafOrientation"]["x"]);
            // 152.4 mm is 0.5 × 304.8, which is half a foot of wall.
            Assert.Equal(152.4, (double)door["WallThickness_MM"], 6);
            // The first boundary loop of the first room is expected to have 8 points.
            Assert.Equal(8, payload["LevelGeometries"]["Rooms"][0]["Bounds"][0].Count());
            Assert.Equal(2, payload["LevelGeometries"]["Doors"].Count());
            Assert.Equal(7, payload["LevelGeometries"]["PlanGeometrySegments"].Count());
            Assert.Equal(new[] { "c1", "c2" }, ((JObject)payload["CompartmentById"]).Properties().Select(p => p.Name).ToArray());
            Assert.Equal(elementCount, host.All<Element>().Count);

            // The link's door, stored from Hall to Lobby, has its centre in Hall.
            var linkDoor = payload["DoorsById"]["link-0000003d"];
            Assert.Equal(("51", "52"), ((string)linkDoor["FromRoomId"], (string)linkDoor["ToRoomId"]));
            // Loading the link's level makes it the active level. The Lobby point 1.524, 7.3152 m
            // is 5 ft and 24 ft times 0.3048.
            var lobby = LoadLevel(host, "link-0000000b")["RoomsById"]["link-00000033"]["LocationPointM"];
            Assert.Equal((1.524, 7.3152, 0.0), ((double)lobby["x"], (double)lobby["y"], (double)lobby["z"]));
        }

        [Fact]
        public void LevelGeometriesExportJsonAndSvgWhenTheSettingsAskForIt()
        {
            // Exports go to a folder named after today's date. Files already there are listed
            // first, so only the files written by this run are checked and then deleted.
            var folder = Path.Combine(Host.Constants.AppExportDirectoryPath, DateTime.Now.ToString("yyyy-MM-dd"));
            var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            List<string> dialogs;
            // Both export prompts are switched on only inside these scopes. The host is disposed
            // before the files are read, and its dialogs are kept in a list.
            using (Host.Setting("prompt_export_data_to_json", "true"))
            using (Host.Setting("prompt_export_data_to_svg", "true"))
            using (var host = new Host())
            {
                LoadLevel(host, Level0);
                dialogs = host.Printed("dialog");
            }

            var written = Directory.GetFiles(folder).Except(before).ToList();
            try
            {
                // One debug dialog is expected per export, one for the JSON and one for the SVG.
                Assert.Equal(2, dialogs.Count(d => d.StartsWith("DEBUG: Export leveldata")));
                var json = JObject.Parse(File.ReadAllText(written.Single(f => f.EndsWith(".json"))));
                Assert.Equal(Level0, (string)json["LevelGeometries"]["UniqueId"]);
                var svg = File.ReadAllText(written.Single(f => f.EndsWith("Level 0.svg")));
                // 531 − 9 = 522, which is 14.5 × 36: a 14.5-unit square room at the factor of 36
                // seen in the polyline test below.
                Assert.Contains("points=\"9,9 531,9 531,531 9,531 9,9\"", svg);
                Assert.Contains("generated_by=\"Single Door-36 x 84\"", svg);
            }
            finally
            {
                // Runs even when an assertion fails, so no exported file is left behind.
                written.ForEach(File.Delete);
            }
        }

        [Fact]
        public void PlanCategoriesAreStoredReadAndCheckedByName()
        {
            // With no stored category list, the task reports every category as selected.
            using var setting = Host.NoSetting("fs_plan_categories");
            using var host = new Host();
            // Sending no ids reads the current selection, and sending ids stores them.
            JToken Selected(params string[] ids) => host.Result("GetOrSetPlanVisibleCategoriesTask", new { SelectedIds = ids });

            Assert.All(Selected()["payload"]["PlanviewCategoryInfos"], c => Assert.True((bool)c["Selected"]));
            // A lower-case name is accepted and stored as OST_Walls, as the next read shows.
            Selected("ost_walls", "OST_Doors");
            var infos = Selected()["payload"]["PlanviewCategoryInfos"];
            Assert.Equal(9, infos.Count());
            Assert.Equal(new[] { "OST_Doors", "OST_Walls" }, infos.Where(c => (bool)c["Selected"]).Select(c => (string)c["Id"]).ToArray());

            // One unknown name rejects the whole request with a null answer and a dialog. The two
            // categories stored before stay selected.
            Assert.Equal(JTokenType.Null, Selected("OST_Walls", "NoCategory").Type);
            Assert.Contains("Failed to parse NoCategory", host.Printed("dialog").Last());
            Assert.Equal(2, Selected()["payload"]["PlanviewCategoryInfos"].Count(c => (bool)c["Selected"]));
        }

        [Fact]
        public void RemoveCompartmentWorksOnTheActiveLevelOnly()
        {
            using var host = new Host();
            LoadLevel(host, Level0);

            // The answer holds the compartments left on the active level.
            var result = host.Result("RemoveCompartmentTask", new { CompartmentSm = new { Id = "c2", LevelUniqueId = Level0 } });
            Assert.Equal(new[] { "c1" }, ((JObject)result["payload"]["CompartmentById"]).Properties().Select(p => p.Name).ToArray());

            // Level1 is not the active level, so the request fails and Level1 keeps its
            // compartment.
            Assert.Equal(JTokenType.Null, host.Result("RemoveCompartmentTask", new { CompartmentSm = new { Id = "c3", LevelUniqueId = Level1 } }).Type);
            Assert.Contains("does not match active LevelUniqueId", host.Printed("dialog").Last());
            Assert.Single(LoadLevel(host, Level1)["CompartmentById"]);
        }

        [Fact]
        public void ResetClearsRoomDataAndCompartmentsOfTheActiveLevelOnly()
        {
            using var host = new Host();
            LoadLevel(host, Level0);
            // Resetting a level that is not active gives a null answer and changes nothing.
            Assert.Equal(JTokenType.Null, host.Result("ResetLevelRoomsAndCompartmentsTask", new { LevelId = Level1 }).Type);

            var payload = host.Result("ResetLevelRoomsAndCompartmentsTask", new { LevelId = Level0 })["payload"];

            Assert.Null((string)payload["RoomsById"]["sample-00000015"]["CompartmentId"]);
            Assert.Empty(payload["CompartmentById"]);
            var level1 = LoadLevel(host, Level1);
            // Level 1 still has room data and its compartment after Level 0 was reset.
            Assert.Equal("c3", (string)level1["RoomsById"]["sample-00000017"]["CompartmentId"]);
            Assert.Single(level1["CompartmentById"]);
        }

        [Fact]
        public void SvgPolylinesCloseLoopsLeaveLinesOpenAndDropSinglePoints()
        {
            // Room r has a three-point loop and a two-point line. The plan segments are a single
            // point, which the builder drops, and a three-number list.
            var geometries = new LevelGeometries
            {
                Rooms = { new RoomGeometry { UniqueId = "r", Bounds = { new() { 0, 0, 1, 0, 1, 1 }, new() { 0, 0, 2, 0 } } } },
                PlanGeometrySegments = { new() { 5, 5 }, new() { 0, 0, 1 } },
            };
            var state = new FireSafetyState { RoomsById = { ["r"] = new Room { Name = "R & \"D\" <1>" } } };

            var builder = new FireSafetySvgBuilder();
            // The builder is called twice on purpose. The second output must still hold exactly
            // one svg element, which shows no state is carried over between calls.
            builder.GetLevelGeometrySvg(geometries, state);
            var svg = builder.GetLevelGeometrySvg(geometries, state);

            var lines = svg.Split('\n').Where(l => l.StartsWith("<polyline")).ToList();
            Assert.Equal(3, lines.Count);
            // Each unit is scaled by 36. A loop of three or more points is closed by repeating its
            // first point, while the two-point bound below stays open.
            Assert.Contains("points=\"0,0 36,0 36,36 0,0\"", lines[0]);
            Assert.Contains("points=\"0,0 72,0\"", lines[1]);
            Assert.Contains("points=\"0,0 36,36\"", lines[2]);
            // The room name is XML-escaped inside the generated_by attribute.
            Assert.Contains("generated_by=\"R &amp; &quot;D&quot; &lt;1&gt;\" ElementId", lines[0]);
            Assert.Equal(1, svg.Split('\n').Count(l => l.StartsWith("<svg")));
        }

        [Fact]
        public void FileWriterNeverOverwrites()
        {
            var writer = new FileWriter(Host.Constants);
            var name = "writer-test-" + Guid.NewGuid();
            writer.WriteJsonFile(new { a = 1 }, name, Formatting.None);
            writer.WriteJsonFile(new { a = 2 }, name, Formatting.None);

            var files = Directory.GetFiles(Path.Combine(Host.Constants.AppExportDirectoryPath, DateTime.Now.ToString("yyyy-MM-dd")), name + "*");
            try
            {
                // The second write does not overwrite the first. It gets the " (1)" suffix, and
                // the sort keeps the expected order whatever order the directory lists the files
                // in.
                Assert.Equal(new[] { name + " (1).json", name + ".json" }, files.Select(Path.GetFileName).OrderBy(f => f).ToArray());
            }
            finally
            {
                files.ToList().ForEach(File.Delete);
            }
        }
    }
}
