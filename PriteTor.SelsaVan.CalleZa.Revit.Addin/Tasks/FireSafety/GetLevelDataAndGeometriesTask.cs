/*
 * Loads one level's rooms, doors, geometries, compartments and device family map from the active
 * Revit document and returns them as a response. ExecuteAsync casts the untyped input and wraps
 * the work in a lambda. It hands the lambda to RevitTaskExecutor, which runs it later on Revit's
 * API thread and completes the awaited task with the lambda's return value. The load runs inside a
 * transaction that is rolled back once the response is built. Two flags, read from global
 * settings, decide whether debug export prompts appear before that rollback.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks.FireSafety
{
    /// <summary>
    /// Implements IRevitTask: InputType and OutputType name the data shapes, and
    /// ExecuteAsync(object) is the untyped entry point that forwards to the typed overload.
    /// </summary>
    class GetLevelDataAndGeometriesTask : IRevitTask
    {
        private readonly RevitTaskExecutor taskExecutor;
        private readonly FireSafetyService fireSafetyService;
        private readonly IGlobalSettings globalSettings;
        private readonly IConstantsProvider constantsProvider;

        /// <summary>
        /// Both flags are set only in the constructor, so a settings change after the task is built
        /// does not reach this instance.
        /// </summary>
        private bool exportToJson = false;
        private bool exportToSvg = false;

        public GetLevelDataAndGeometriesTask(
            RevitTaskExecutor taskExecutor,
            FireSafetyService fireSafetyService,
            IGlobalSettings globalSettings,
            IConstantsProvider constantsProvider)
        {
            this.taskExecutor = taskExecutor;
            this.fireSafetyService = fireSafetyService;
            this.globalSettings = globalSettings;
            this.constantsProvider = constantsProvider;
            // TryParse leaves the flag false when the stored setting is missing or not
            // "true"/"false".
            bool.TryParse(this.globalSettings.PromptExportLevelDataToJson, out exportToJson);
            bool.TryParse(this.globalSettings.PromptExportLevelDataToSvg, out exportToSvg);
        }

        public Type InputType => typeof(GetLevelDataAndGeometriesTaskData);

        public Type OutputType => typeof(GetLevelDataAndGeometriesTaskResponse);

        public async Task<object> ExecuteAsync(object data)
        {
            // A null or wrong-typed input becomes null here; the lambda then throws when it reads
            // data.LevelId, which ends in the error dialog and a null response.
            return await ExecuteAsync(data as GetLevelDataAndGeometriesTaskData);
        }

        private async Task<GetLevelDataAndGeometriesTaskResponse> ExecuteAsync(GetLevelDataAndGeometriesTaskData data)
        {
            // Runs on Revit's API thread. On failure it returns false rather than a response,
            // which the "as" cast below turns into null.
            Func<UIApplication, object> func = uiApp =>
            {
                try
                {
                    // Both guards throw into the catch below, so a missing document gives an error
                    // dialog and a null response rather than an unhandled exception.
                    UIDocument uiDoc = uiApp.ActiveUIDocument ?? throw new Exception("No active UI Document.");
                    Document doc = uiDoc.Document ?? throw new Exception("No active Document.");

                    using Transaction t = new Transaction(doc);
                    t.Start(nameof(GetLevelDataAndGeometriesTask));

                    // Clears the current selection. The rollback below also undoes this.
                    uiApp.ActiveUIDocument.Selection.SetElementIds([]);

                    // LevelId is passed on as the string received. The payload below holds the
                    // same dictionary objects as the returned state, not copies.
                    var state = fireSafetyService.LoadLevelDataAndGeometriesById(doc, data.LevelId);

                    var response = new GetLevelDataAndGeometriesTaskResponse
                    {
                        payload = new GetLevelDataAndGeometriesTaskResponsePayload
                        {
                            RoomsById = state.RoomsById,
                            DoorsById = state.DoorsById,
                            LevelGeometries = state.LevelGeometries,
                            CompartmentById = state.CompartmentById,
                            RevitFamilyByDeviceId = state.RevitFamilyByDeviceId
                        }
                    };

                    // Debug prompts are shown while the transaction is still open; answering Yes
                    // writes files outside the model, which the rollback does not undo.
                    if (exportToJson)
                    {

                        // The dialog shows the export directory before asking. Only a Yes answer
                        // exports; No or closing the dialog skips it.
                        TaskDialog dialog = new TaskDialog("DEBUG");
                        dialog.MainContent = $"Export leveldata to json?\nExport path: {constantsProvider.AppExportDirectoryPath}";
                        dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
                        TaskDialogResult dialogResult = dialog.Show();

                        if (TaskDialogResult.Yes == dialogResult)
                        {
                            fireSafetyService.ExportFireSafetyDataToJson(state);
                        }
                    }
                    // Checked independently of the JSON prompt, so with both settings on the user
                    // answers two dialogs in turn.
                    if (exportToSvg)
                    {
                        TaskDialog dialog = new TaskDialog("DEBUG");
                        dialog.MainContent = $"Export leveldata to svg?\nExport path: {constantsProvider.AppExportDirectoryPath}";
                        dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
                        TaskDialogResult dialogResult = dialog.Show();

                        if (TaskDialogResult.Yes == dialogResult)
                        {
                            fireSafetyService.ExportFireSafetyDataToSvg(state);
                        }
                    }

                    // Rolls back every model change made while loading, so this task stays
                    // read-only for the document.
                    t.RollBack();

                    // The response is built before the rollback and returned after it.
                    return response;
                }
                catch (Exception e)
                {
                    // The message goes to both a dialog and the console; the exception itself is
                    // not passed on to the awaiting caller.
                    TaskDialog.Show("Error", e.Message);
                    Console.WriteLine(e.Message);
                    return false;
                }
            };

            // A null result means the func failed and returned false; the error has already been
            // shown to the user.
            return await taskExecutor.Execute(func) as GetLevelDataAndGeometriesTaskResponse;
        }

        /// <summary>
        /// Input shape: only the level's id, as a string.
        /// </summary>
        internal class GetLevelDataAndGeometriesTaskData
        {
            public string LevelId { get; set; }
        }

        internal class GetLevelDataAndGeometriesTaskResponse
        {
            public GetLevelDataAndGeometriesTaskResponsePayload payload { get; set; }
        }

        /// <summary>
        /// Rooms, doors and compartments are keyed by string id, and RevitFamilyByDeviceId maps a
        /// device id to a string.
        /// </summary>
        internal class GetLevelDataAndGeometriesTaskResponsePayload
        {
            public Dictionary<string, Models.FireSafety.Rooms.Room> RoomsById { get; set; }
            public Dictionary<string, Models.FireSafety.Doors.Door> DoorsById { get; set; }
            public Models.FireSafety.Levels.LevelGeometries LevelGeometries { get; set; }
            public Dictionary<string, Models.FireSafety.Compartments.CompartmentSm> CompartmentById { get; set; }
            public Dictionary<string, string> RevitFamilyByDeviceId { get; set; }
        }
    }
}
