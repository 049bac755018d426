/*
 * Downloads a family from a URL into the active Revit document and starts interactive placement of
 * its first type. The public ExecuteAsync hands a lambda to the shared executor, which calls it
 * with the UIApplication. Inside the lambda, each missing piece throws, so one catch reports the
 * problem in a dialog and the result is false.
 */
using Autodesk.Revit.UI;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    internal class DownloadAndPlaceFamilyTask : IRevitTask
    {
        private readonly RevitTaskExecutor taskExecutor;
        private readonly IRevitFamilyDownloader familyDownloader;

        public DownloadAndPlaceFamilyTask(RevitTaskExecutor taskExecutor, IRevitFamilyDownloader familyDownloader)
        {
            this.taskExecutor = taskExecutor;
            this.familyDownloader = familyDownloader;
        }

        public Type InputType => typeof(DownloadAndPlaceFamilyTaskData);
        public Type OutputType => typeof(bool);

        public async Task<object> ExecuteAsync(object data)
        {
            // The as cast yields null for any other input type. The lambda's data.Url access then
            // throws inside its try, so the result is false rather than an escaped exception.
            return await this.ExecuteAsync(data as DownloadAndPlaceFamilyTaskData);
        }

        private async Task<bool> ExecuteAsync(DownloadAndPlaceFamilyTaskData data)
        {
            Func<Autodesk.Revit.UI.UIApplication, object> executeFunc = (uiApp) =>
            {
                try
                {
                    // check for having any open documents
                    Autodesk.Revit.UI.UIDocument activeUIDocument = uiApp.ActiveUIDocument
                        ?? throw new Exception("No active UI Document.");
                    var document = activeUIDocument.Document
                        ?? throw new Exception("No active Document.");
                    var family = familyDownloader.DownloadFamilyAsync(activeUIDocument, data.Url, false).Result
                        ?? throw new Exception("Failed to load the Family.");
                    // First throws when the family has no symbols, and the same catch turns that
                    // into false.
                    var firstId = family.GetFamilySymbolIds().First()
                        ?? throw new Exception("Family does not contain a FamilySymbol.");
                    var familySymbol = document.GetElement(firstId) as Autodesk.Revit.DB.FamilySymbol
                        ?? throw new Exception("Family does not contain a FamilySymbol.");

                    // The lambda returns true once the placement request is posted, not once an
                    // instance is placed.
                    activeUIDocument.PostRequestForElementTypePlacement(familySymbol);
                }
                catch (Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                    Console.WriteLine(e.Message);
                    return false;
                }
                return true;
            };
            // The executor's result is compared as a nullable bool, so null or any non-bool result
            // counts as false.
            return await taskExecutor.Execute(executeFunc) as bool? == true;
        }
    }

    internal class DownloadAndPlaceFamilyTaskData
    {
        public string Url { get; set; }
    }
}
