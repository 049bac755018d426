/*
 * Removes one compartment from the active Revit document and returns the compartments the service
 * still holds, keyed by id. The CompartmentSm from the typed input is passed to FireSafetyService
 * inside a transaction, queued through RevitTaskExecutor so it runs on Revit's API thread. Two
 * catch levels split the failure handling. The inner one rolls back the transaction and rethrows.
 * The outer one shows the message in a dialog and returns false, which the final cast turns into
 * null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Compartments;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks.FireSafety
{
    class RemoveCompartmentTask : IRevitTask
    {
        private readonly RevitTaskExecutor taskExecutor;
        private readonly FireSafetyService fireSafetyService;

        public RemoveCompartmentTask(
            RevitTaskExecutor taskExecutor,
            FireSafetyService fireSafetyService
        )
        {
            this.taskExecutor = taskExecutor;
            this.fireSafetyService = fireSafetyService;
        }

        public Type InputType => typeof(RemoveCompartmentTaskData);

        public Type OutputType => typeof(RemoveCompartmentTaskResponse);

        public async Task<object> ExecuteAsync(object data)
        {
            // A null or wrong-typed input becomes null, so reading data.CompartmentSm throws
            // inside the inner try; the transaction is rolled back and the error dialog follows.
            return await ExecuteAsync(data as RemoveCompartmentTaskData);
        }

        private async Task<RemoveCompartmentTaskResponse> ExecuteAsync(RemoveCompartmentTaskData data)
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
                        t.Start(nameof(RemoveCompartmentTask));

                        // The compartment is removed inside a transaction that is committed, so
                        // this change persists in the model.
                        fireSafetyService.RemoveCompartment(doc, data.CompartmentSm);
                        // Read after the removal, so the returned map reflects the compartments
                        // left once it is gone.
                        Dictionary<string, CompartmentSm> compartmentByIdData = fireSafetyService.GetAllCompartmentByIdData();

                        var response = new RemoveCompartmentTaskResponse
                        {
                            payload = new RemoveCompartmentTaskResponsePayload
                            {
                                CompartmentById = compartmentByIdData
                            }
                        };

                        // Commit follows building the response, so if reading the compartment map
                        // throws, the removal is rolled back instead of kept.
                        t.Commit();

                        return response;
                    }
                    catch (Exception e)
                    {
                        t.RollBack();
                        // "throw e" resets the stack trace; the outer catch only uses the message.
                        throw e;
                    }
                }
                catch (Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                    Console.WriteLine(e.Message);
                    // Returning false makes the caller get null from the "as" cast, with the model
                    // left unchanged.
                    return false;
                }
            };

            // A successful run gives the typed response, and a failed one gives null after its
            // dialog.
            return await taskExecutor.Execute(func) as RemoveCompartmentTaskResponse;
        }

        /// <summary>
        /// Carries the whole compartment object rather than only its id.
        /// </summary>
        class RemoveCompartmentTaskData
        {
            public CompartmentSm CompartmentSm { get; set; }
        }

        class RemoveCompartmentTaskResponse
        {
            public RemoveCompartmentTaskResponsePayload payload { get; set; }
        }

        class RemoveCompartmentTaskResponsePayload
        {
            /// <summary>
            /// Keyed by string id; the map is the one the service returns after the removal.
            /// </summary>
            public Dictionary<string, CompartmentSm> CompartmentById { get; set; }
        }
    }
}
