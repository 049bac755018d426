namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    using PriteTor.SelsaVan.CalleZa.Revit.Models;
    using Autodesk.Revit.UI;
    using Newtonsoft.Json;
    using System;
    using System.Threading.Tasks;
    using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models;

    /// <summary>
    /// A task to indicate the plugin has loaded.
    /// </summary>
    internal class LightComputerLoadedTask : IRevitTask
    {
        /// <summary>
        /// These fields hold the version numbers passed in at construction; they are fixed for the
        /// lifetime of the task.
        /// </summary>
        private readonly RevitTaskExecutor taskExecutor;
        private readonly int appVersionMajor;
        private readonly int appVersionMinor;
        private readonly int appVersionRevision;

        /// <summary>
        /// Initializes a new instance of the <see cref="LightComputerLoadedTask"/> class.
        /// </summary>
        public LightComputerLoadedTask(
            RevitTaskExecutor taskExecutor, 
            int appVersionMajor, 
            int appVersionMinor, 
            int appVersionRevision)
        {
            // The version parts are stored as given, with no range check, and are sent back
            // unchanged on every call.
            this.taskExecutor = taskExecutor;
            this.appVersionMajor = appVersionMajor;
            this.appVersionMinor = appVersionMinor;
            this.appVersionRevision = appVersionRevision;
        }

        /// <summary>
        /// Gets the input type.
        /// </summary>
        public Type InputType => typeof(LightComputerLoadedTaskData);

        /// <summary>
        /// Gets the output type.
        /// </summary>
        public Type OutputType => typeof(LightComputerLoadedTaskResponse);

        /// <summary>
        /// Executes the task asynchronously with the specified input data.
        /// </summary>
        /// <param name="data">The data to be processed by the task.</param>
        /// <returns>The processed data.</returns>
        public async Task<object> ExecuteAsync(object data)
        {
            // The input carries no fields, so the cast result is never read.
            return await ExecuteAsync(data as LightComputerLoadedTaskData);
        }

        private async Task<LightComputerLoadedTaskResponse> ExecuteAsync(LightComputerLoadedTaskData data)
        {
            // Nothing in here touches the document, so the task succeeds even when no model is
            // open.
            Func<UIApplication, object> executeFunc = (uiApp) =>
            {
                try
                {
                    // Prepare the response data and send it back to the web app.
                    var response = new LightComputerLoadedTaskResponse
                    {
                        VersionMajor = appVersionMajor,
                        VersionMinor = appVersionMinor,
                        VersionRevision = appVersionRevision
                    };

                    // The three numbers are serialized as cadVersionMajor, cadVersionMinor and
                    // cadVersionRevision.
                    return response;
                }
                catch (Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                    System.Console.WriteLine(e.Message);
                    // Returning false makes the cast below produce null instead of a response.
                    return false;
                }
            };

            // A failed run comes back as false, and this cast turns it into null.
            return await taskExecutor.Execute(executeFunc) as LightComputerLoadedTaskResponse;
        }
    }

        /// <summary>
        /// Data class for the LightComputerLoadedTask.
        /// </summary>
        internal class LightComputerLoadedTaskData
        {
        }

        /// <summary>
        /// Response class for the LightComputerLoadedTask.
        /// </summary>
        internal class LightComputerLoadedTaskResponse
        {
            /// <summary>
            /// Gets or sets the major version.
            /// </summary>
            [JsonProperty("cadVersionMajor")]
            public int VersionMajor { get; set; }

            /// <summary>
            /// Gets or sets the minor version.
            /// </summary>
            [JsonProperty("cadVersionMinor")]
            public int VersionMinor { get; set; }

            /// <summary>
            /// Gets or sets the revision version.
            /// </summary>
            [JsonProperty("cadVersionRevision")]
            public int VersionRevision { get; set; }
        }
}
