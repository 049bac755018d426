/*
 * Reads the level data, keyed by id, and the device family map from the active Revit document and
 * returns them. The untyped input is cast and the work is queued on Revit's API thread through
 * RevitTaskExecutor. The result is cast back to the response type, so an error, which shows a
 * dialog and returns false, reaches the caller as null. The read runs inside a transaction that is
 * rolled back afterwards.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks.FireSafety
{
    class GetLevelDataTask : IRevitTask
    {
        private readonly RevitTaskExecutor taskExecutor;
        private readonly FireSafetyService fireSafetyService;

        public GetLevelDataTask(
            RevitTaskExecutor taskExecutor,
            FireSafetyService fireSafetyService
        )
        {
            this.taskExecutor = taskExecutor;
            this.fireSafetyService = fireSafetyService;
        }

        public Type InputType => typeof(GetLevelDataTaskData);

        public Type OutputType => typeof(GetLevelDataTaskResponse);

        public async Task<object> ExecuteAsync(object data)
        {
            // The input type has no members and the lambda never reads data, so any input, null
            // included, gives the same result.
            return await ExecuteAsync(data as GetLevelDataTaskData);
        }

        private async Task<GetLevelDataTaskResponse> ExecuteAsync(GetLevelDataTaskData data)
        {
            Func<UIApplication, object> func = uiApp =>
            {
                try
                {
                    UIDocument uiDoc = uiApp.ActiveUIDocument ?? throw new Exception("No active UI Document.");
                    Document doc = uiDoc.Document ?? throw new Exception("No active Document.");

                    using Transaction t = new Transaction(doc);
                    t.Start(nameof(GetLevelDataTask));

                    // The second argument is passed as true; its meaning is set by
                    // FireSafetyService.
                    var state = fireSafetyService.LoadLevelData(doc, true);

                    var response = new GetLevelDataTaskResponse
                    {
                        payload = new GetLevelDataTaskResponsePayload
                        {
                            LevelDataById = state.LevelDataById,
                            RevitFamilyByDeviceId = state.RevitFamilyByDeviceId
                        }
                    };

                    // The rollback comes after the response is built, so any model change made
                    // inside LoadLevelData is discarded while the gathered values are still
                    // returned.
                    t.RollBack();

                    return response;

                }
                catch (Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                    Console.WriteLine(e.Message);
                    // The caller receives null after the cast below, not false.
                    return false;
                }
            };

            return await taskExecutor.Execute(func) as GetLevelDataTaskResponse;
        }

        /// <summary>
        /// Empty, because this task needs no input.
        /// </summary>
        class GetLevelDataTaskData
        {

        }

        class GetLevelDataTaskResponse
        {
            public GetLevelDataTaskResponsePayload payload { get; set; }
        }

        /// <summary>
        /// Inherits every FireSafetyState member, but only LevelDataById and RevitFamilyByDeviceId
        /// are filled in above.
        /// </summary>
        class GetLevelDataTaskResponsePayload : FireSafetyState
        {

        }
    }
}
