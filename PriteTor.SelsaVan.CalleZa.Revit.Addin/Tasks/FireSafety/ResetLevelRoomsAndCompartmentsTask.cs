/*
 * Resets the rooms and compartments of one level in the active Revit document and returns the
 * service's room and compartment maps afterwards. The level id from the typed input goes to
 * FireSafetyService inside a transaction, queued through RevitTaskExecutor so it runs on Revit's
 * API thread. The awaiting caller gets either the typed response or null. An inner catch rolls
 * back and rethrows, and the outer catch shows the error in a dialog and returns false, which the
 * final cast turns into null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Compartments;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Rooms;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks.FireSafety
{
    class ResetLevelRoomsAndCompartmentsTask : IRevitTask
    {
        private readonly RevitTaskExecutor taskExecutor;
        private readonly FireSafetyService fireSafetyService;

        public ResetLevelRoomsAndCompartmentsTask(
            RevitTaskExecutor taskExecutor,
            FireSafetyService fireSafetyService
        )
        {
            this.taskExecutor = taskExecutor;
            this.fireSafetyService = fireSafetyService;
        }

        public Type InputType => typeof(ResetLevelRoomsAndCompartmentsTaskData);

        public Type OutputType => typeof(ResetLevelRoomsAndCompartmentsTaskResponse);

        public async Task<object> ExecuteAsync(object data)
        {
            // A null or wrong-typed input becomes null, so reading data.LevelId throws in the
            // inner try; the reset never starts and the error dialog is shown.
            return await ExecuteAsync(data as ResetLevelRoomsAndCompartmentsTaskData);
        }

        private async Task<ResetLevelRoomsAndCompartmentsTaskResponse> ExecuteAsync(ResetLevelRoomsAndCompartmentsTaskData data)
        {
            Func<UIApplication, object> func = uiApp =>
            {
                try
                {
                    UIDocument uiDoc = uiApp.ActiveUIDocument ?? throw new Exception("No active UI Document.");
                    Document doc = uiDoc.Document ?? throw new Exception("No active Document.");

                    using Transaction t = new Transaction(doc);

                    try
                    {
                        t.Start(nameof(ResetLevelRoomsAndCompartmentsTask));

                        // Resets rooms and compartments for one level, then reads back the
                        // service's full room and compartment maps so the caller gets their state
                        // after the reset.
                        fireSafetyService.ResetLevelRoomsAndCompartments(data.LevelId, doc);
                        Dictionary<string, Room> roomByIdData = fireSafetyService.GetAllRoomByIdData();
                        Dictionary<string, CompartmentSm> compartmentByIdData = fireSafetyService.GetAllCompartmentByIdData();

                        var response = new ResetLevelRoomsAndCompartmentsTaskResponse
                        {
                            payload = new ResetLevelRoomsAndCompartmentsTaskResponsePayload
                            {
                                RoomsById = roomByIdData,
                                CompartmentById = compartmentByIdData
                            }
                        };

                        // Committed only after both maps are read; an exception rolls the reset
                        // back and the caller gets null.
                        t.Commit();

                        return response;
                    }
                    catch (Exception e)
                    {
                        t.RollBack();
                        // Rethrown after the rollback so the outer catch shows the message.
                        // Rethrowing with "throw e" restarts the stack trace at this line.
                        throw e;
                    }
                }
                catch (Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                    Console.WriteLine(e.Message);
                    return false;
                }
            };

            // The "as" cast turns the false from a failed run into null.
            return await taskExecutor.Execute(func) as ResetLevelRoomsAndCompartmentsTaskResponse;
        }

        class ResetLevelRoomsAndCompartmentsTaskData
        {
            /// <summary>
            /// Passed unchanged as the level id string to ResetLevelRoomsAndCompartments.
            /// </summary>
            public string LevelId { get; set; }
        }

        class ResetLevelRoomsAndCompartmentsTaskResponse
        {
            public ResetLevelRoomsAndCompartmentsTaskResponsePayload payload { get; set; }
        }

        /// <summary>
        /// Rooms and compartments are both keyed by string id, as read from the service after the
        /// reset.
        /// </summary>
        class ResetLevelRoomsAndCompartmentsTaskResponsePayload
        {
            public Dictionary<string, Room> RoomsById { get; set; }
            public Dictionary<string, CompartmentSm> CompartmentById { get; set; }
        }
    }
}
