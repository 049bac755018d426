/*
 * Places fire-safety device family instances in the active Revit document from a list of
 * placements. ExecuteAsync wraps the work in a function that RevitTaskExecutor runs later on
 * Revit's side. Inside one transaction the function may first offer a JSON export of the input.
 * For each placement it loads the family once per URL, activates the family's first type, converts
 * the position to feet, creates the instance, rotates it about a vertical axis and writes the host
 * id into its Comments parameter. Any exception rolls back the whole transaction, shows a dialog
 * and makes the function return false.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks.FireSafety
{
    class PlaceDevicesTask : IRevitTask
    {
        /// <summary>
        /// Copied once from the provider at construction, so later changes to the provider's value
        /// are not seen by this instance.
        /// </summary>
        private readonly double METER_TO_FEET;
        private readonly RevitTaskExecutor taskExecutor;
        private readonly IRevitFamilyDownloader familyDownloader;
        private readonly IConstantsProvider constantsProvider;
        private readonly IGlobalSettings globalSettings;
        private readonly FileWriter fileWriter;

        private bool exportToJson = false;

        public PlaceDevicesTask(
            RevitTaskExecutor taskExecutor,
            IRevitFamilyDownloader familyDownloader,
            IConstantsProvider constantsProvider,
            IGlobalSettings globalSettings,
            FileWriter fileWriter)
        {
            METER_TO_FEET = constantsProvider.METER_TO_FEET;
            this.taskExecutor = taskExecutor;
            this.familyDownloader = familyDownloader;
            this.constantsProvider = constantsProvider;
            this.globalSettings = globalSettings;
            this.fileWriter = fileWriter;
            // TryParse leaves exportToJson false unless the setting reads "true" in any letter
            // case, so a missing or malformed setting disables the debug prompt.
            bool.TryParse(this.globalSettings.PromptExportLevelDataToJson, out exportToJson);
        }

        public Type InputType => typeof(PlaceDevicesTaskData);

        /// <summary>
        /// OutputType says bool, but ExecuteAsync returns an empty PlaceDevicesTaskResponseData
        /// when the placement succeeded and null when it failed.
        /// </summary>
        public Type OutputType => typeof(bool);

        public async Task<object> ExecuteAsync(object data)
        {
            // The `as` cast yields null for any other input type; the null is then dereferenced
            // inside the queued function and reported through its error dialog like any other
            // failure.
            return await ExecuteAsync(data as PlaceDevicesTaskData);
        }

        private async Task<PlaceDevicesTaskResponseData> ExecuteAsync(PlaceDevicesTaskData data)
        {
            // Runs on Revit's API context when the executor drains its queue; it returns a bool
            // boxed as object, which the caller unwraps below.
            Func<UIApplication, object> func = uiApp =>
            {
                try
                {
                    UIDocument uiDoc = uiApp.ActiveUIDocument ?? throw new Exception("No active UI Document.");
                    Document doc = uiDoc.Document ?? throw new Exception("No active Document.");

                    using Transaction t = new Transaction(doc);

                    // The inner try rolls the transaction back before rethrowing, so the outer
                    // catch only reports and never leaves a transaction open.
                    try
                    {
                        t.Start(nameof(PlaceDevicesTask));

                        if (exportToJson)
                        {
                            PromptExportToJson(data.FireSafetyPlacements, nameof(data.FireSafetyPlacements));
                        }

                        // Caches loaded families by URL for this call only, e.g. three placements
                        // sharing one URL trigger one download and two element lookups.
                        Dictionary<string, ElementId> familyIdByFamilyUrl = new();

                        foreach (var placement in data.FireSafetyPlacements)
                        {
                            Family family = null;

                            if (familyIdByFamilyUrl.TryGetValue(placement.FamilyUrl, out var familyId))
                            {
                                family = doc.GetElement(familyId) as Family;
                            }
                            else
                            {
                                // Blocks on the download task until the family is loaded, because
                                // the surrounding function is synchronous.
                                family = familyDownloader.DownloadFamilyAsync(uiDoc, placement.FamilyUrl, true).Result;
                                if (family == null) throw new Exception("Failed to load the Family.");
                                familyIdByFamilyUrl.Add(placement.FamilyUrl, family.Id);
                            }

                            // First() throws when the family has no types, and placements always
                            // use the first type id returned.
                            FamilySymbol symbol = doc.GetElement(family.GetFamilySymbolIds().First()) as FamilySymbol;
                            if (symbol == null) throw new Exception("Family Symbol not found.");

                            // Revit requires a symbol to be active before instances of it can be
                            // created.
                            if (!symbol.IsActive)
                                symbol.Activate();

                            // Revit's internal length unit is the foot, so each metre coordinate
                            // is scaled by the provider's factor.
                            var position = new XYZ(
                                placement.PositionM.X * METER_TO_FEET,
                                placement.PositionM.Y * METER_TO_FEET,
                                placement.PositionM.Z * METER_TO_FEET);

                            var instance = doc.Create.NewFamilyInstance(position, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

                            // A zero angle skips the rotation entirely; any other value is passed
                            // on as radians, the unit RotateElement expects.
                            if (placement.RotationAngle_R != 0)
                            {
                                // The axis is a vertical line one foot long starting at the
                                // insertion point, so the instance turns in place.
                                Line axis = Line.CreateBound(position, position.Add(new XYZ(0, 0, 1)));
                                ElementTransformUtils.RotateElement(doc, instance.Id, axis, placement.RotationAngle_R);
                            }

                            Parameter comments = instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                            // For HostId "W12" the comment becomes "IVL-FireSafety-HostId: W12"; a
                            // null HostId leaves only the prefix.
                            comments.Set($"IVL-FireSafety-HostId: {placement.HostId}");
                        }

                        doc.Regenerate();

                        t.Commit();
                    }
                    catch (Exception e)
                    {
                        // Discards every instance placed so far in this call, so a failure on the
                        // last placement also removes the earlier ones.
                        t.RollBack();
                        throw e;
                    }
                }
                catch (Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                    Console.WriteLine(e.Message);
                    // Returning false instead of rethrowing lets the executor complete the
                    // caller's task normally.
                    return false;
                }

                return true;
            };

            // A failed placement answers null, after its error dialog.
            var result = await taskExecutor.Execute(func) as bool?;

            // Only a true result yields a response object; false, or anything that is not a bool,
            // gives null.
            return result == true ? new PlaceDevicesTaskResponseData() : null;
        }

        /// <summary>
        /// Writes the data as indented JSON only when the user answers Yes, using nameOfData as the
        /// file name passed to the writer.
        /// </summary>
        private void PromptExportToJson(object data, string nameOfData)
        {
            TaskDialog dialog = new TaskDialog("DEBUG");
            dialog.MainContent = $"Export {nameOfData} to json?\nExport path: {constantsProvider.AppExportDirectoryPath}";
            dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
            TaskDialogResult result = dialog.Show();

            if (TaskDialogResult.Yes == result)
            {
                fileWriter.WriteJsonFile(data, nameOfData, Formatting.Indented);
            }
        }

        internal class PlaceDevicesTaskData
        {
            public List<DevicePlacement> FireSafetyPlacements { get; set; }
        }

        internal class PlaceDevicesTaskResponseData
        {

        }

        internal class DevicePlacement
        {
            public string Id { get; set; }
            public string HostId { get; set; }
            public string Type { get; set; }
            public string FamilyUrl { get; set; }
            /// <summary>
            /// Read as metres and converted to feet before placement.
            /// </summary>
            public Models.XYZ PositionM { get; set; }
            public double RotationAngle_R { get; set; }
        }
    }
}
