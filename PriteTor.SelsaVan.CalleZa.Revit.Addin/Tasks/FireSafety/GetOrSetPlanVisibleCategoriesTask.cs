/*
 * Handles a request that reads, and optionally replaces, the set of model categories shown on
 * fire-safety plans. Incoming strings are parsed into BuiltInCategory values; a non-empty set is
 * saved through the global settings, then the stored set is read back and each model category of
 * the active document is listed with its name and whether it is selected. The work runs as a
 * function handed to RevitTaskExecutor, which supplies the UIApplication. On any exception the
 * function shows a dialog and returns false, which the final cast turns into a null response.
 */
using Autodesk.Revit.DB;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks.FireSafety
{
    internal class GetOrSetPlanVisibleCategoriesTask : IRevitTask
    {
        internal class GetOrSetPlanVisibleCategoriesTaskData
        {
            /// <summary>
            /// Names of BuiltInCategory members, matched case-insensitively; an empty list means
            /// read only, with no change.
            /// </summary>
            public List<string> SelectedIds { get; set; } = [];
        }

        internal class GetOrSetPlanVisibleCategoriesTaskResponse
        {
            /// <summary>
            /// The lowercase name is the property name the response carries.
            /// </summary>
            public GetOrSetPlanVisibleCategoriesTaskResponsePayload payload { get; set; }
        }

        internal class GetOrSetPlanVisibleCategoriesTaskResponsePayload
        {
            public List<GetOrSetPlanVisibleCategoriesTaskCategoryInfo> PlanviewCategoryInfos { get; set; } = [];
        }

        internal class GetOrSetPlanVisibleCategoriesTaskCategoryInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// True when the category is in the stored set.
            /// </summary>
            public bool Selected { get; set; }
        }

        private readonly RevitTaskExecutor taskExecutor;
        private readonly FireSafetyService fireSafetyService;
        private readonly IGlobalSettings globalSettings;
        private readonly IConstantsProvider constantsProvider;

        public GetOrSetPlanVisibleCategoriesTask(RevitTaskExecutor taskExecutor, FireSafetyService fireSafetyService, IGlobalSettings globalSettings, IConstantsProvider constantsProvider)
        {
            this.taskExecutor = taskExecutor;
            this.fireSafetyService = fireSafetyService;
            this.globalSettings = globalSettings;
            this.constantsProvider = constantsProvider;
        }

        public Type InputType => typeof(GetOrSetPlanVisibleCategoriesTaskData);
        public Type OutputType => typeof(GetOrSetPlanVisibleCategoriesTaskResponse);

        public async Task<object> ExecuteAsync(object data)
        {
            // The executor passes untyped input, which is cast here to the declared InputType.
            return await ExecuteAsync(data as GetOrSetPlanVisibleCategoriesTaskData);
        }

        private async Task<GetOrSetPlanVisibleCategoriesTaskResponse> ExecuteAsync(GetOrSetPlanVisibleCategoriesTaskData data)
        {
            Func<Autodesk.Revit.UI.UIApplication, object> func = (uiApp) =>
            {
                try
                {
                    Autodesk.Revit.UI.UIDocument activeUIDoc = uiApp.ActiveUIDocument;
                    if (activeUIDoc == null)
                        throw new Exception("No active UI Document.");

                    Document doc = activeUIDoc.Document;
                    if (doc == null)
                        throw new Exception("No active Document.");

                    var selectedIds = data.SelectedIds.Select(x =>
                    {
                        // ignoreCase is true, so "ost_doors" parses to OST_Doors. ToHashSet runs
                        // the whole parse before anything is saved, so one bad entry throws and
                        // leaves the stored setting untouched.
                        if (Enum.TryParse(x, true, out BuiltInCategory selectedId))
                            return selectedId;
                        else
                            throw new InvalidCastException("Failed to parse " + x + " into a BuiltInCategory");
                    }).ToHashSet();
                    // An empty selection only reads, so a client can fetch the list without
                    // clearing it.
                    if (selectedIds.Count > 0)
                    {
                        globalSettings.FireSafetyPlanIllustratedCategories = selectedIds;
                    }
                    // Read back from storage rather than using selectedIds, so the response shows
                    // what is saved, or every category when nothing has been saved.
                    var currentCatIds = globalSettings.FireSafetyPlanIllustratedCategories;

                    
                    var response = new GetOrSetPlanVisibleCategoriesTaskResponsePayload();


                    // Only model categories are listed; null entries are dropped before their type
                    // is read.
                    var cats = doc.Settings.Categories
                        .Cast<Category>()
                        .Where(c => c != null && c.CategoryType == CategoryType.Model)
                        .ToList();
                    foreach (var cat in cats)
                    {
                        // The category id is cast to the enum, and its ToString form is used as
                        // the Id, the same form the request parses, so a client can send back ids
                        // it received.
                        BuiltInCategory builtinCatId = (BuiltInCategory)cat.Id.IntegerValue;
                        response.PlanviewCategoryInfos.Add(new GetOrSetPlanVisibleCategoriesTaskCategoryInfo()
                        {
                            Id = builtinCatId.ToString(),
                            Name = cat.Name,
                            Selected = currentCatIds.Contains(builtinCatId)
                        });
                    }

                    return new GetOrSetPlanVisibleCategoriesTaskResponse()
                    {
                        payload = response
                    };
                }
                catch (Exception ex)
                {
                    // The error is shown to the user and written to the console instead of
                    // propagating to the executor.
                    Autodesk.Revit.UI.TaskDialog.Show("Error", ex.Message);
                    System.Console.WriteLine(ex.Message);
                    return false;
                }
            };

            // A false result from the catch block is not a response, so the as cast yields null
            // for callers on failure.
            return await taskExecutor.Execute(func) as GetOrSetPlanVisibleCategoriesTaskResponse;
        }
    }
}
