namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    using Newtonsoft.Json;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using PriteTor.SelsaVan.CalleZa.Revit.Models;
    using System.Linq;
    using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models;

    /// <summary>
    /// A task to save the overwritten rooms to the revit document.
    /// </summary>
    internal class LightComputerPutDocumentRoomsTask : IRevitTask
    {
        /// <summary>
        /// This name is the label the change carries in Revit's undo list.
        /// </summary>
        private const string TRANSACTION_NAME = "Save Light Computer Data";
        /// <summary>
        /// All repository calls go through this executor so that they run in the Revit API context.
        /// </summary>
        private readonly RevitTaskExecutor taskExecutor;
        private readonly ILightComputerRoomRepository repository;

        /// <summary>
        /// Initializes a new instance of the <see cref="LightComputerPutDocumentRoomsTask"/> class.
        /// </summary>
        /// <param name="repository"> The wrapped revit room repository. </param>
        public LightComputerPutDocumentRoomsTask(RevitTaskExecutor taskExecutor, ILightComputerRoomRepository repository)
        {
            this.taskExecutor = taskExecutor;
            this.repository = repository;
        }

        /// <summary>
        /// Gets the input type.
        /// </summary>
        public Type InputType => typeof(LightComputerPutDocumentRoomsTaskData);

        /// <summary>
        /// Gets the output type.
        /// </summary>
        public Type OutputType => typeof(LightComputerPutDocumentRoomsTaskResponse);

        /// <summary>
        /// Executes the task asynchronously with the specified input data.
        /// </summary>
        /// <param name="data">The data to be processed by the task.</param>
        /// <returns>The processed data.</returns>
        public async Task<object> ExecuteAsync(object data)
        {
            // Any other payload type arrives here as null.
            return await ExecuteAsync(data as LightComputerPutDocumentRoomsTaskData);
        }

        private async Task<LightComputerPutDocumentRoomsTaskResponse> ExecuteAsync(LightComputerPutDocumentRoomsTaskData data)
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

                    var response = new LightComputerPutDocumentRoomsTaskResponse();

                    // Save the rooms to the document's data storage.
                    // Note: Each save should actually happen in its own transaction,
                    // but since no changes are made to the document we can get by with one.
                    using (Transaction transaction = new Transaction(document))
                    {
                        // The repository writes inside this transaction, because Revit only allows
                        // document changes while a transaction is open.
                        transaction.Start(TRANSACTION_NAME);

                        // Wait blocks until the save finishes, so the commit always comes after
                        // the repository has written its data.
                        repository.PutAsync(document, data.Rooms.Cast<ILightComputerRoom>().ToList())
                            .Wait();

                        // If the save throws, Commit is skipped, and disposing the open
                        // transaction rolls back any partial writes.
                        transaction.Commit();
                    }

                    // The response returns the input rooms as they were sent, not rooms read back
                    // from the document.
                    response.Rooms = data.Rooms;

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

            return await taskExecutor.Execute(executeFunc) as LightComputerPutDocumentRoomsTaskResponse;
        }
    }

        /// <summary>
        /// Data class for the LightComputerPutDocumentRoomsTask.
        /// </summary>
        internal class LightComputerPutDocumentRoomsTaskData
        {
            /// <summary>
            /// Gets or sets the rooms.
            /// </summary>
            [JsonProperty("rooms")]
            public List<LightComputerRoom> Rooms { get; set; } = new List<LightComputerRoom>();
        }

        /// <summary>
        /// Response class for the LightComputerPutDocumentRoomsTask.
        /// </summary>
        internal class LightComputerPutDocumentRoomsTaskResponse
        {
            /// <summary>
            /// Gets or sets the rooms.
            /// </summary>
            [JsonProperty("rooms")]
            public List<LightComputerRoom> Rooms { get; set; } = new List<LightComputerRoom>();
        } 
}
