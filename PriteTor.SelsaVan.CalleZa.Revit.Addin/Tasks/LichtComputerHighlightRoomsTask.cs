namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    using PriteTor.SelsaVan.CalleZa.Revit.Addin.Extensions;
    using PriteTor.SelsaVan.CalleZa.Revit.Models;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// A task to highlight certain rooms in the revit window.
    /// </summary>
    internal class LichtComputerHighlightRoomsTask : IRevitTask
    {
        /// <summary>
        /// Executes the Revit work through this executor, which passes in the UIApplication and
        /// hands back the delegate's result.
        /// </summary>
        private readonly RevitTaskExecutor taskExecutor;

        /// <summary>
        /// Initializes a new instance of the <see cref="LichtComputerHighlightRoomsTask"/> class.
        /// </summary>
        public LichtComputerHighlightRoomsTask(RevitTaskExecutor taskExecutor)
        {
            this.taskExecutor = taskExecutor;
        }

        /// <summary>
        /// Gets the input type.
        /// </summary>
        public Type InputType => typeof(LichtComputerHighlightRoomsTaskData);

        /// <summary>
        /// Gets the output type.
        /// </summary>
        public Type OutputType => typeof(LichtComputerHighlightRoomsTaskResponse);

        /// <summary>
        /// Executes the task asynchronously with the specified input data.
        /// </summary>
        /// <param name="data">The data to be processed by the task.</param>
        /// <returns>The processed data.</returns>
        public async Task<object> ExecuteAsync(object data)
        {
            // A payload of any other type arrives here as null.
            return await ExecuteAsync(data as LichtComputerHighlightRoomsTaskData);
        }

        private async Task<LichtComputerHighlightRoomsTaskResponse> ExecuteAsync( LichtComputerHighlightRoomsTaskData data)
        {
            // Any failure is shown in a dialog and turns into false, so the cast below yields null
            // and the caller receives a null response.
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

                    var response = new LichtComputerHighlightRoomsTaskResponse();

                    // Add all room id's to the hashset.
                    HashSet<string> uniqueIds = new HashSet<string>();
                    // A room id that is sent more than once is kept only once in the set.
                    foreach (string roomId in data.RoomIds)
                    {
                        uniqueIds.Add(roomId);
                    }

                    // The selection starts empty, so an id list with no matches still reaches
                    // ShowElements with nothing to show.
                    ElementSet selection = new ElementSet();
                    // The host document comes first (includeThis), then every linked document.
                    var linkedDocs = document.GetLinkedDocuments(true, Transform.Identity);

                    // Loop through the host and linked documents and find rooms.
                    foreach (var linkedDoc in linkedDocs)
                    {
                        // Rooms are matched by UniqueId, because that string is what the web side
                        // sends back as a room id.
                        var linkedDocRooms = new FilteredElementCollector(linkedDoc.Document)
                            .WhereElementIsNotElementType().OfClass(typeof(SpatialElement))
                            .Where(x => uniqueIds.Contains(x.UniqueId));

                        foreach (var room in linkedDocRooms)
                        {
                            // ElementSet keeps each element once, so a room reached through two
                            // links is not added twice.
                            selection.Insert(room);
                        }
                    }

                    // Display rooms to Revit.
                    uiDocument.ShowElements(selection);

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

            // A failed run returns false, which this cast turns into null.
            return await taskExecutor.Execute(executeFunc) as LichtComputerHighlightRoomsTaskResponse;
        }
    }

        /// <summary>
        /// Data class for the LichtComputerHighlightRoomsTask.
        /// </summary>
        internal class LichtComputerHighlightRoomsTaskData
        {
            /// <summary>
            /// Gets or sets the rooms.
            /// </summary>
            [JsonProperty("roomIds")]
            public List<string> RoomIds { get; set; } = new List<string>();
        }

        /// <summary>
        /// Response class for the LichtComputerHighlightRoomsTask.
        /// </summary>
        internal class LichtComputerHighlightRoomsTaskResponse
        {
            /// <summary>
            /// Gets or sets the rooms.
            /// </summary>
            [JsonProperty("roomIds")]
            public List<string> RoomIds { get; set; } = new List<string>();
        }
}
