/*
 * Drives the add-in's family tasks through Host and checks the families, types, instances, groups
 * and dialogs they leave in the model. Family files come from the sample folder by URL, from a zip
 * on disk, and from a one-shot local HTTP server. Placement inputs are in meters and radians, and
 * the asserts convert them to feet with FeetPerMeter. Failing inputs are checked for what they
 * leave behind: a bulk download where every URL fails, a luminaire batch with one bad type, and a
 * device batch with one bad file all leave the model as it was.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PriteTor.SelsaVan.CalleZa.Revit.Tests
{
    public class FamilyTests
    {
        /// <summary>
        /// Meter inputs are checked against feet: 1 m gives 3.2808 ft.
        /// </summary>
        private const double FeetPerMeter = 1 / 0.3048;

        /// <summary>
        /// One luminaire placement for a room id; every placement here uses the Downlight family
        /// file and a quarter turn, and the options decide the type and the parameters.
        /// </summary>
        private static object Placement(string roomId, object options, params object[] points) => new
        {
            RoomId = roomId,
            LuminaireUrl = Host.FamilyUrl("Downlight.rfa"),
            LuminaireOptionValues = options,
            Points = points,
            RotationAngle = Math.PI / 2,
        };

        [Fact]
        public void DownloadAndPlaceLoadsOnceAndPostsTheFirstType()
        {
            using var host = new Host();
            Assert.True((bool)host.Result("DownloadAndPlaceFamilyTask", new { Url = Host.FamilyUrl("Downlight.rfa") }));
            // The second call must reuse the loaded Downlight family instead of loading another.
            Assert.True((bool)host.Result("DownloadAndPlaceFamilyTask", new { Url = Host.FamilyUrl("Downlight.rfa") }));

            // The placed type is the family's first type, printed as family, then type.
            Assert.Equal("Downlight : Standard", host.Printed("place").Last());
            Assert.Single(host.All<Family>(), f => f.Name == "Downlight");
        }

        [Fact]
        public void DownloaderTakesTheRfaOfAZipAndRefusesOtherFiles()
        {
            using var host = new Host();
            var zip = Path.Combine(Path.GetTempPath(), "CalleZaTestZip", "Packed.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            // ZipFile.Open in Create mode fails on an existing file, so a zip left by an earlier
            // run is removed first.
            File.Delete(zip);
            using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
                System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, Path.Combine(Host.Sample, "families", "SmokeDetector.rfa"), "Packed.rfa");

            Assert.True((bool)host.Result("DownloadAndPlaceFamilyTask", new { Url = new Uri(zip).AbsoluteUri }));
            Assert.Equal("Packed : Standard", host.Printed("place").Single());

            // A file that is neither a family nor a zip answers false and shows a dialog.
            Assert.False((bool)host.Result("DownloadAndPlaceFamilyTask", new { Url = Host.FamilyUrl("notes.txt") }));
            Assert.Contains("unkown file format", host.Printed("dialog").Last());

            // A server that names the file in a Content-Disposition with a parameter after the name.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using var server = new System.Net.HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // Answers one request only, with the family bytes and a file name followed by a size
            // parameter.
            server.GetContextAsync().ContinueWith(context =>
            {
                var body = File.ReadAllBytes(Path.Combine(Host.Sample, "families", "SmokeDetector.rfa"));
                context.Result.Response.AddHeader("Content-Disposition", $"attachment; filename=\"Served.rfa\"; size={body.Length}");
                context.Result.Response.OutputStream.Write(body, 0, body.Length);
                context.Result.Response.Close();
            });
            Assert.True((bool)host.Result("DownloadAndPlaceFamilyTask", new { Url = $"http://127.0.0.1:{port}/download?id=1" }));
            // The family is named after the header's file name, Served, not after the URL path or
            // the size parameter.
            Assert.Equal("Served : Standard", host.Printed("place").Last());
        }

        [Fact]
        public void BulkDownloadLoadsInOneTransactionAndReportsFailures()
        {
            using var host = new Host();
            // One good and one bad URL: the good family still loads.
            host.Result("DownloadFamiliesBulkTask", new { Urls = new[] { Host.FamilyUrl("SmokeDetector.rfa"), Host.FamilyUrl("notes.txt") } });

            Assert.Single(host.All<Family>(), f => f.Name == "SmokeDetector");
            Assert.Equal("CalleZa: Sucessfully imported 1 families.", host.Printed("dialog")[0]);
            Assert.StartsWith("CalleZa: 1 imports failed", host.Printed("dialog")[1]);

            // Every URL fails: rolled back, and no success dialog.
            var families = host.All<Family>().Count;
            host.Result("DownloadFamiliesBulkTask", new { Urls = new[] { Host.FamilyUrl("Missing.rfa"), Host.FamilyUrl("notes.txt") } });
            Assert.Equal(families, host.All<Family>().Count);
            // Only one new dialog follows the first two, and it is the failure report.
            Assert.StartsWith("CalleZa: 2 imports failed", host.Printed("dialog").Skip(2).Single());
        }

        [Fact]
        public void PlaceLuminairesMakesTheNamedTypeSetsParametersRotatesAndGroups()
        {
            using var host = new Host();
            // Keys starting with _type_. set type parameters, builtin_load becoming Apparent Load;
            // type names an existing type of the family; the other keys set instance parameters.
            var options = new Dictionary<string, object> { ["type"] = "Wide", ["_type_.builtin_load"] = 30, ["Mounting Offset"] = 100, ["Label"] = "L1", ["Dimmable"] = 1, ["_type_.Lamp Count"] = 2 };
            var result = host.Result("LightComputerPlaceLuminairesTask", new
            {
                LuminairePlacements = new[]
                {
                    Placement("sample-00000015", options, new { x = 1, y = 2, z = 2.6 }, new { x = 3, y = 2, z = 2.6 }),
                    Placement("unknown", new Dictionary<string, object>(), new { x = 5, y = 5, z = 2.6 }),
                },
            });

            Assert.True((bool)result);
            var instances = host.All<FamilyInstance>().Where(i => i.Symbol.FamilyName == "Downlight").ToList();
            // The new type is named from the family and the type-option values, 30 VA and 2, and
            // both points share it; the placement with no options keeps Standard.
            Assert.Equal(new[] { "Downlight - 30 VA - 2", "Downlight - 30 VA - 2", "Standard" }, instances.Select(i => i.Symbol.Name).ToArray());
            var first = instances[0];
            Assert.Equal("30 VA", first.Symbol.Parameters.Single(p => p.Definition.Name == "Apparent Load").AsValueString());
            Assert.Equal("100", first.Parameters.Single(p => p.Definition.Name == "Mounting Offset").AsValueString());
            Assert.Equal("L1", first.Parameters.Single(p => p.Definition.Name == "Label").AsValueString());
            Assert.Equal("1", first.Parameters.Single(p => p.Definition.Name == "Dimmable").AsValueString());
            Assert.Equal("2", first.Symbol.Parameters.Single(p => p.Definition.Name == "Lamp Count").AsValueString());
            var location = (LocationPoint)first.Location;
            Assert.Equal(1 * FeetPerMeter, location.Point.X, 6);
            // 2.6 m is 8.5302 ft; the quarter turn is kept as the location's rotation.
            Assert.Equal(2.6 * FeetPerMeter, location.Point.Z, 6);
            Assert.Equal(Math.PI / 2, location.Rotation, 6);
            Assert.Equal(-1, first.FacingOrientation.X, 6);
            // Groups are named from the room's name and the placement count; the unknown room id
            // gives no-room-found with its single point.
            Assert.Equal(new[] { "IVL_Office_count-2", "IVL_no-room-found_count-1" }, host.All<Group>().Select(g => g.GroupType.Name).ToArray());

            // The same room and count again, with other type options: a group name of its own, and a type
            // made from the symbol with none of the earlier options.
            var again = Placement("sample-00000015", new Dictionary<string, object> { ["_type_.builtin_load"] = 40 }, new { x = 1, y = 3, z = 2.6 }, new { x = 3, y = 3, z = 2.6 });
            Assert.True((bool)host.Result("LightComputerPlaceLuminairesTask", new { LuminairePlacements = new[] { again } }));
            // A group type name that is already taken gets the suffix (1).
            Assert.Equal("IVL_Office_count-2 (1)", host.All<Group>().Last().GroupType.Name);
            // Lamp Count stays 1 here, not the 2 set on the earlier type.
            Assert.Equal("1", host.All<FamilySymbol>().Single(s => s.Name == "Downlight - 40 VA").Parameters.Single(p => p.Definition.Name == "Lamp Count").AsValueString());
        }

        [Fact]
        public void PlaceLuminairesRollsBackEveryPlacementWhenOneFails()
        {
            using var host = new Host();
            var result = host.Result("LightComputerPlaceLuminairesTask", new
            {
                LuminairePlacements = new[]
                {
                    Placement("sample-00000015", new Dictionary<string, object>(), new { x = 1, y = 2, z = 2.6 }),
                    Placement("sample-00000015", new Dictionary<string, object> { ["type"] = "Missing" }, new { x = 1, y = 2, z = 2.6 }),
                },
            });

            Assert.False((bool)result);
            // The first, valid placement and even the Downlight family load are undone along with
            // it.
            Assert.DoesNotContain(host.All<FamilyInstance>(), i => i.Symbol.FamilyName == "Downlight");
            Assert.Empty(host.All<Group>());
            Assert.DoesNotContain(host.All<Family>(), f => f.Name == "Downlight");
        }

        [Fact]
        public void PlaceDevicesPlacesRotatesAndTagsEachDeviceOrNone()
        {
            using var host = new Host();
            // PositionM is in meters and RotationAngle_R in radians.
            object Device(string hostId, string file) => new { HostId = hostId, FamilyUrl = Host.FamilyUrl(file), PositionM = new { x = 2, y = 2, z = 2.7 }, RotationAngle_R = 0.5 };

            Assert.Equal(JTokenType.Object, host.Result("PlaceDevicesTask", new { FireSafetyPlacements = new[] { Device("h1", "SmokeDetector.rfa"), Device("h2", "SmokeDetector.rfa") } }).Type);

            var devices = host.All<FamilyInstance>().Where(i => i.Symbol.FamilyName == "SmokeDetector").ToList();
            // Each device's instance comments record its HostId in this form.
            Assert.Equal(new[] { "IVL-FireSafety-HostId: h1", "IVL-FireSafety-HostId: h2" },
                devices.Select(d => d.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsValueString()).ToArray());
            // 2.7 m is 8.8583 ft.
            Assert.Equal(2.7 * FeetPerMeter, ((LocationPoint)devices[0].Location).Point.Z, 6);
            Assert.Equal(0.5, ((LocationPoint)devices[0].Location).Rotation, 6);
            // Two devices from the same file share one loaded family.
            Assert.Single(host.All<Family>(), f => f.Name == "SmokeDetector");

            // One bad file makes the answer null and places neither device, h3 included, so the
            // count stays 2.
            Assert.Equal(JTokenType.Null, host.Result("PlaceDevicesTask", new { FireSafetyPlacements = new[] { Device("h3", "SmokeDetector.rfa"), Device("h4", "notes.txt") } }).Type);
            Assert.Equal(2, host.All<FamilyInstance>().Count(i => i.Symbol.FamilyName == "SmokeDetector"));
        }
    }
}
