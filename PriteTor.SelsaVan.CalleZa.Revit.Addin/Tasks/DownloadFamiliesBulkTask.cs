/*
 * Downloads several families from a list of URLs into the active Revit document inside one
 * transaction. The public ExecuteAsync passes a lambda to the shared executor, which calls it with
 * the UIApplication. Each URL is tried on its own: a failure keeps its error message and the loop
 * moves on. The transaction is committed only if at least one family loaded, and the user gets one
 * dialog for the successes and another listing the failures.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    internal class DownloadFamiliesBulkTask : IRevitTask
    {
        private readonly RevitTaskExecutor taskExecutor;
        private readonly IRevitFamilyDownloader familyDownloader;

        public DownloadFamiliesBulkTask(RevitTaskExecutor taskExecutor, IRevitFamilyDownloader familyDownloader)
        {
            this.taskExecutor = taskExecutor;
            this.familyDownloader = familyDownloader;
        }

        public Type InputType => typeof(DownloadFamiliesBulkTaskData);
        public Type OutputType => typeof(bool);

        public async Task<object> ExecuteAsync(object data)
        {
            // A non-matching input becomes null here, and data.Urls then throws inside the lambda
            // but outside the per-URL try.
            return await this.ExecuteAsync(data as DownloadFamiliesBulkTaskData);
        }

        private async Task<bool> ExecuteAsync(DownloadFamiliesBulkTaskData data)
        {
            Func<Autodesk.Revit.UI.UIApplication, object> executeFunc = (uiApp) =>
            {
                // check for having any open documents
                Autodesk.Revit.UI.UIDocument activeUIDocument = uiApp.ActiveUIDocument
                    ?? throw new Exception("There is no active document open in Revit.");
                Document document = activeUIDocument.Document
                    ?? throw new Exception("There is no active document open in Revit.");

                List<string> errors = new List<string>();
                int successCount = 0;
                // One transaction covers all downloads, so the families are committed or rolled
                // back together, and the using block disposes it however the block is left.
                using (var transaction = new Transaction(document))
                {
                    transaction.Start("Load CalleZa Families.");
                    foreach (var url in data.Urls)
                    {
                        try
                        {
                            var family = familyDownloader.DownloadFamilyAsync(activeUIDocument, url, true).Result
                                ?? throw new Exception("Failed to load the Family.");
                            var firstId = family.GetFamilySymbolIds().First()
                                ?? throw new Exception("Family does not contain a FamilySymbol.");
                            // A URL counts as a success only when its first symbol id resolves to
                            // a FamilySymbol in this document.
                            var firstElem = document.GetElement(firstId) as Autodesk.Revit.DB.FamilySymbol
                                ?? throw new Exception("Family does not contain a FamilySymbol.");
                            successCount++;
                        }
                        catch (Exception e)
                        {
                            errors.Add(e.Message);
                        }

                    }
                    // For example, three URLs with one failure commit two families and show both
                    // dialogs. An empty list rolls back and shows neither.
                    if (successCount > 0)
                    {
                        transaction.Commit();
                        TaskDialog.Show("CalleZa", $"Sucessfully imported {successCount} families.");
                    }
                    else
                    {
                        transaction.RollBack();
                    }
                    if (errors.Count > 0)
                    {
                        TaskDialog.Show("CalleZa", $"{errors.Count} imports failed: \n{string.Join("\n", errors)}");
                    }
                }
                // True is returned even when every URL failed; failures are reported only through
                // the dialog.
                return true;
            };

            return await taskExecutor.Execute(executeFunc) as bool? == true;
        }
    }

    internal class DownloadFamiliesBulkTaskData
    {
        public List<string> Urls { get; set; } = new List<string>();
    }
}
