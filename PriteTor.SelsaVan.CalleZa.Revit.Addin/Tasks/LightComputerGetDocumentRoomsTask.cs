namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    using PriteTor.SelsaVan.CalleZa.Revit.Models;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// A task to get the rooms from the revit document.
    /// </summary>
    internal class LightComputerGetDocumentRoomsTask : IRevitTask
    {
        /// <summary>
        /// Every Revit call goes through this executor so that it runs inside the Revit API
        /// context.
        /// </summary>
        private readonly RevitTaskExecutor taskExecutor;
        /// <summary>
        /// The repository builds the room models and decides which rooms the selection limits the
        /// result to.
        /// </summary>
        private readonly ILightComputerRoomRepository repository;

        /// <summary>
        /// Initializes a new instance of the <see cref="LightComputerGetDocumentRoomsTask"/> class.
        /// </summary>
        /// <param name="repository">The Light Computer Room repository.</param>
        public LightComputerGetDocumentRoomsTask(RevitTaskExecutor taskExecutor, ILightComputerRoomRepository repository)
        {
            this.taskExecutor = taskExecutor;
            this.repository = repository;
        }

        /// <summary>
        /// Gets the input type.
        /// </summary>
        public Type InputType => typeof(LightComputerGetDocumentRoomsTaskData);

        /// <summary>
        /// Gets the output type.
        /// </summary>
        public Type OutputType => typeof(LightComputerGetDocumentRoomsTaskResponse);

        /// <summary>
        /// Executes the task asynchronously with the specified input data.
        /// </summary>
        /// <param name="data">The data to be processed by the task.</param>
        /// <returns>The processed data.</returns>
        public async Task<object> ExecuteAsync(object data)
        {
            // Any other payload type arrives here as null, and every room is then answered.
            return await ExecuteAsync(data as LightComputerGetDocumentRoomsTaskData);
        }

        private async Task<LightComputerGetDocumentRoomsTaskResponse> ExecuteAsync(LightComputerGetDocumentRoomsTaskData data)
        {
            Func<UIApplication, object> executeFunc = (uiApp) =>
            {
                try
                {
                    // Get the active document and create a response object.
                    var uiDocument = uiApp.ActiveUIDocument;
                    if (uiDocument is null)
                        throw new Exception("No active UI Document.");

                    var document = uiDocument.Document;
                    if (document is null)
                        throw new Exception("No active Document.");

                    // Rooms starts as an empty list, so a document without rooms still gives an
                    // empty list and not null.
                    var response = new LightComputerGetDocumentRoomsTaskResponse();

                    // Get the rooms, filtered by the current selection only when SelectionOnly is set.
                    var selectedElements = data?.SelectionOnly == true ? uiDocument.Selection.GetElementIds() : null;
                    // The repository call is blocked on with Result, because the delegate must
                    // finish synchronously inside the Revit API context.
                    response.Rooms = repository.GetAllAsync(document, true, selectedElements)
                        .Result;

                    // Return the response object.
                    return response;
                }
                catch (Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                    System.Console.WriteLine(e.Message);
                    // Returning false here makes the caller receive null instead of a response.
                    return false;
                }
            };

            return await taskExecutor.Execute(executeFunc) as LightComputerGetDocumentRoomsTaskResponse;
        }
    }

    /// <summary>
    /// Data class for the LightComputerGetDocumentRoomsTask.
    /// </summary>
    internal class LightComputerGetDocumentRoomsTaskData
    {
        /// <summary>
        /// Gets or sets a value indicating whether the selection only should be used when getting rooms.
        /// </summary>
        [JsonProperty("selectionOnly")]
        public bool SelectionOnly { get; set; }
    }

    /// <summary>
    /// Response class for the LightComputerGetDocumentRoomsTask.
    /// </summary>
    internal class LightComputerGetDocumentRoomsTaskResponse
    {
        /// <summary>
        /// Gets or sets the rooms.
        /// </summary>
        [JsonProperty("rooms")]
        public List<ILightComputerRoom> Rooms { get; set; } = new List<ILightComputerRoom>();
    }
}
