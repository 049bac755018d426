/*
 * Stores each setting as its own text file in the app temp directory, named by the key plus the
 * settings file extension, and reads it back from disk on every property access with no caching.
 * The string properties return the file's raw text, or null when the file does not exist. The
 * category set is stored as JSON; when its file is missing or blank, the getter returns every
 * BuiltInCategory value, so nothing is filtered out. BuildPath ensures the directory exists before
 * each read and write.
 */
using Autodesk.Revit.DB;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models
{
    internal class GlobalSettings : IGlobalSettings
    {
        private const string WEBAPP_URL_OVERWRITE_KEY = "web_app_url";
        private const string WEBAPP_IS_DEBUG = "web_app_debug";
        private const string EXPORT_DATA_TO_JSON = "prompt_export_data_to_json";
        private const string EXPORT_DATA_TO_SVG = "prompt_export_data_to_svg";

        private const string FIRESAFETY_PLAN_VISIBLE_CATEGORIES = "fs_plan_categories";

        private readonly IConstantsProvider constantsProvider;

        public GlobalSettings(IConstantsProvider constantsProvider)
        {
            this.constantsProvider = constantsProvider;
        }

        public string WebAppUrlOverwrite => Read(WEBAPP_URL_OVERWRITE_KEY);
        public string WebAppIsDebug => Read(WEBAPP_IS_DEBUG);

        public string PromptExportLevelDataToJson => Read(EXPORT_DATA_TO_JSON);

        public string PromptExportLevelDataToSvg => Read(EXPORT_DATA_TO_SVG);

        /// <summary>
        /// Each get builds a fresh set from disk, so changing the returned set has no effect until
        /// it is assigned back through the setter.
        /// </summary>
        public HashSet<BuiltInCategory> FireSafetyPlanIllustratedCategories {
            get
            {
                var result = new HashSet<BuiltInCategory>();

                var raw = Read(FIRESAFETY_PLAN_VISIBLE_CATEGORIES);
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    // Reads the JSON in the same form the setter writes it with JsonConvert.
                    result = JsonConvert.DeserializeObject<HashSet<BuiltInCategory>>(raw);
                }
                else
                {
                    // No stored selection means every category counts as selected.
                    var values = Enum.GetValues(typeof(BuiltInCategory));
                    foreach (BuiltInCategory v in values)
                    {
                        result.Add(v);
                    }
                }

                return result;
            }
            set
            {
                var rawString = JsonConvert.SerializeObject(value);
                Write(FIRESAFETY_PLAN_VISIBLE_CATEGORIES, rawString);
            }
        }

        private string Read(string key)
        {
            var path = BuildPath(key);
            // A missing file gives null rather than an exception, which is how unset settings
            // appear to callers.
            if (!File.Exists(path))
                return null;
            else
                return File.ReadAllText(path);
        }

        private void Write(string key, string value)
        {
            var path = BuildPath(key);
            // Replaces the whole file, so the last write of a key wins.
            File.WriteAllText(path, value);
        }

        private string BuildPath(string key)
        {
            // CreateDirectory does nothing when the directory already exists; without it the first
            // Write would fail on a fresh machine. Example: if the extension were ".json", key
            // "fs_plan_categories" maps to "<temp dir>/fs_plan_categories.json".
            System.IO.Directory.CreateDirectory(constantsProvider.AppTempDirectoryPath);
            return Path.Combine(constantsProvider.AppTempDirectoryPath, key + constantsProvider.AppSettingFilesExtension);
        }
    }
}
