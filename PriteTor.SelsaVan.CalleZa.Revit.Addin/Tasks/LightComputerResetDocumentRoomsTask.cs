namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    using PriteTor.SelsaVan.CalleZa.Revit.Models;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Linq;
    using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models;

    /// <summary>
    /// A task to reset the light computer rooms.
    /// </summary>
    internal class LightComputerResetDocumentRoomsTask : IRevitTask
    {
        /// <summary>
        /// This name is the label the reset carries in Revit's undo list.
        /// </summary>
        private const string TRANSACTION_NAME = "Reset Light Computer Data";
        private readonly RevitTaskExecutor taskExecutor;
        /// <summary>
        /// The same repository is used both to reset the rooms and to read them back afterwards.
        /// </summary>
        private readonly ILightComputerRoomRepository repository;

        /// <summary>
        /// Initializes a new instance of the <see cref="LightComputerResetDocumentRoomsTask"/> class.
        /// </summary>
        /// <param name="repository"> The wrapped revit room repository. </param>
        public LightComputerResetDocumentRoomsTask(RevitTaskExecutor taskExecutor, ILightComputerRoomRepository repository)
        {
            this.taskExecutor = taskExecutor;
            this.repository = repository;
        }

        /// <summary>
        /// Gets the input type.
        /// </summary>
        public Type InputType => typeof(LightComputerResetDocumentRoomsTaskData);

        /// <summary>
        /// Gets the output type.
        /// </summary>
        public Type OutputType => typeof(LightComputerResetDocumentRoomsTaskResponse);

        /// <summary>
        /// Executes the task asynchronously with the specified input data.
        /// </summary>
        /// <param name="data">The data to be processed by the task.</param>
        /// <returns>The processed data.</returns>
        public async Task<object> ExecuteAsync(object data)
        {
            // Any other payload type arrives here as null.
            return await ExecuteAsync(data as LightComputerResetDocumentRoomsTaskData);
        }

        private async Task<LightComputerResetDocumentRoomsTaskResponse> ExecuteAsync(LightComputerResetDocumentRoomsTaskData data)
        {
            // Any failure is shown in a dialog and returns false, which makes the caller receive
            // null.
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

                    var response = new LightComputerResetDocumentRoomsTaskResponse();

                    // Reset the rooms of the Light Computer data.
                    // Note: Each save should actually happen in its own transaction,
                    // but since no changes are made to the document we can get by with one.
                    using (Transaction transaction = new Transaction(document))
                    {
                        transaction.Start(TRANSACTION_NAME);

                        // Wait blocks until the reset finishes, so the commit always follows the
                        // repository writes.
                        repository.ResetAsync(document, data.RoomIds)
                            .Wait();

                        // The reset is committed before the rooms are read back, so the read sees
                        // the reset state.
                        transaction.Commit();
                    }

                    // A link placed twice gives its rooms once per instance under one id; the
                    // first of them is kept.
                    var allRoomsById = repository.GetAllAsync(document, true, new List<ElementId>()).Result
                        .GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First());

                    // The output keeps the request's order, and any id not found in the model
                    // gives a null entry at its place.
                    var rooms = data.RoomIds
                        .Select(x => allRoomsById.ContainsKey(x) ? allRoomsById[x] : null);

                    // The sequence is lazy, so the lookups run when the response is enumerated.
                    response.Rooms = rooms;

                    // Return the response object.
                    return response;
                }
                catch (Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                    System.Console.WriteLine(e.Message);
                    return false;
                }
            };

            return await taskExecutor.Execute(executeFunc) as LightComputerResetDocumentRoomsTaskResponse;
        }
    }

        /// <summary>
        /// Data class for the LightComputerResetDocumentRoomsTask.
        /// </summary>
        internal class LightComputerResetDocumentRoomsTaskData
        {
            /// <summary>
            /// Gets or sets the room ids.
            /// </summary>
            [JsonProperty("roomIds")]
            public List<string> RoomIds { get; set; } = new List<string>();
        }
}
