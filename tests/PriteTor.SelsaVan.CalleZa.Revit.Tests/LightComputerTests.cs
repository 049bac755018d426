/*
 * These tests run the light-computer get, put, reset and highlight tasks through the test host and
 * read the rooms array each one answers. Rooms come from the host document and its placed links,
 * and areas, lengths and heights are given in metres. Put stores only per-room user settings.
 * Reset puts those settings back to their defaults. A later get shows what was stored.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PriteTor.SelsaVan.CalleZa.Revit.Tests
{
    public class LightComputerTests
    {
        private const string Office = "sample-00000015", Meeting = "sample-00000016", Lobby = "link-00000033";

        /// <summary>
        /// Single throws if the id is missing from the answer or appears more than once, so every
        /// lookup also checks that the id is unique.
        /// </summary>
        private static JObject Room(JToken result, string id) => (JObject)result["rooms"].Single(r => (string)r["id"] == id);

        [Fact]
        public void GetAnswersPlacedRoomsOfTheDocumentAndItsLinksWithDefaults()
        {
            using var host = new Host();
            var result = host.Result("LightComputerGetDocumentRoomsTask", new { selectionOnly = false });

            Assert.Equal(new[] { "Office", "Meeting", "Storage", "Lobby", "Hall" }, result["rooms"].Select(r => (string)r["name"]).ToArray());
            var office = Room(result, Office);
            // The Office is a 14.5 ft square. Its area is 14.5² × 0.3048² ≈ 19.53 m², and its
            // perimeter is 4 × 14.5 × 0.3048 ≈ 17.68 m.
            Assert.Equal(14.5 * 14.5 * 0.3048 * 0.3048, (double)office["areaM2"], 6);
            Assert.Equal(4 * 14.5 * 0.3048, (double)office["perimeterM"], 6);
            // With no stored settings, each room gets the defaults: maintenance factor 0.9, 500
            // lux and a 600 mm grid.
            Assert.Equal(0.9, (double)office["maintenanceFactor"]);
            Assert.Equal(500, (double)office["targetIlluminanceLux"]);
            Assert.Equal(600, (double)office["userDefinedGridSizeXmm"]);
            // Room sample-00000017 is on Level 1, whose elevation is 10 ft, so its height is 10 ×
            // 0.3048 = 3.048 m.
            Assert.Equal(3.048, (double)Room(result, "sample-00000017")["absoluteHeightMeters"], 6);

            var lobby = Room(result, Lobby);
            Assert.Equal("link", (string)lobby["documentName"]);
            // The Lobby's first corner is at 0.25, 20.25 ft, which is about 0.0762, 6.1722 m.
            var corner = lobby["bounds"][0][0];
            Assert.Equal(0.25 * 0.3048, (double)corner["x"], 6);
            Assert.Equal(20.25 * 0.3048, (double)corner["y"], 6);
        }

        [Fact]
        public void GetAnswersOnlyTheSelectedRoomsWhenSelectionOnlyIsSet()
        {
            using var host = new Host();
            // Element 22 is selected, and the next request expects the Meeting room to come back.
            host.UiApp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(22) });

            var result = host.Result("LightComputerGetDocumentRoomsTask", new { selectionOnly = true });

            Assert.Equal(Meeting, (string)result["rooms"].Single()["id"]);
            // The selection only matters when selectionOnly is true, so the same host still
            // answers all five rooms.
            Assert.Equal(5, host.Result("LightComputerGetDocumentRoomsTask", new { selectionOnly = false })["rooms"].Count());
        }

        [Fact]
        public void PutStoresOnlyUserSettingsAndKeepsOtherRooms()
        {
            using var host = new Host();
            // This first put sets only Meeting. The second put, which does not list Meeting, must
            // not clear it.
            host.Result("LightComputerPutDocumentRoomsTask", new { rooms = new[] { new { id = Meeting, targetIlluminanceLux = 750 } } });
            var put = host.Result("LightComputerPutDocumentRoomsTask", new
            {
                rooms = new[] { new { id = Office, name = "Renamed", areaM2 = 1.0, maintenanceFactor = 0.7, calculatedPlacementPoints = new[] { new { x = 1, y = 2, z = 3 } } } },
            });
            // The put answer already shows the stored maintenance factor.
            Assert.Equal(0.7, (double)put["rooms"][0]["maintenanceFactor"]);

            var result = host.Result("LightComputerGetDocumentRoomsTask", new { selectionOnly = false });

            var office = Room(result, Office);
            // The name and area sent in the put are ignored because they come from the model. The
            // maintenance factor and placement points are stored.
            Assert.Equal("Office", (string)office["name"]);
            Assert.NotEqual(1.0, (double)office["areaM2"]);
            Assert.Equal(0.7, (double)office["maintenanceFactor"]);
            Assert.Equal(2, (double)office["calculatedPlacementPoints"][0]["y"]);
            Assert.Equal(750, (double)Room(result, Meeting)["targetIlluminanceLux"]);
        }

        [Fact]
        public void ResetDropsStoredSettingsAndAnswersInRequestOrder()
        {
            using var host = new Host();
            host.Result("LightComputerPutDocumentRoomsTask", new { rooms = new[] { new { id = Office, targetIlluminanceLux = 100 }, new { id = Meeting, targetIlluminanceLux = 200 } } });

            // Answers follow the order of the request, and an unknown id gives null in its place.
            var result = host.Result("LightComputerResetDocumentRoomsTask", new { roomIds = new[] { "unknown", Office } });

            Assert.Equal(JTokenType.Null, result["rooms"][0].Type);
            Assert.Equal(500, (double)result["rooms"][1]["targetIlluminanceLux"]);
            var rooms = host.Result("LightComputerGetDocumentRoomsTask", new { selectionOnly = false });
            // Only the rooms named in the reset lose their settings, so Meeting keeps 200 lux.
            Assert.Equal(200, (double)Room(rooms, Meeting)["targetIlluminanceLux"]);

            // A link placed twice gives its rooms twice under one unique id.
            File.WriteAllText(Path.Combine(Host.Sample, "twice.json"), "{\"links\": [{\"path\": \"link.json\", \"translation\": [0, 0, 0]}, {\"path\": \"link.json\", \"translation\": [50, 0, 0]}]}");
            using var twice = new Host("twice.json");
            // Resetting that id still gives a single answer entry.
            Assert.Equal(Lobby, (string)twice.Result("LightComputerResetDocumentRoomsTask", new { roomIds = new[] { Lobby } })["rooms"].Single()["id"]);
        }

        [Fact]
        public void HighlightShowsRoomsOfTheDocumentAndItsLinks()
        {
            using var host = new Host();
            // The task name is spelled this way in the task name string. The unknown id is left
            // out of the result.
            host.Result("LichtComputerHighlightRoomsTask", new { roomIds = new[] { Lobby, Office, "unknown" } });

            // The rooms are shown in request order as the id followed by the quoted name, and the
            // unknown id is dropped.
            Assert.Equal($"{Office} 'Office', {Lobby} 'Lobby'", host.Printed("show").Single());
        }
    }
}
