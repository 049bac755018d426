/*
 * Writes JSON-serialized objects and SVG text into a per-day export folder without replacing files
 * that already exist. The constructor fixes the folder once, as the export directory from the
 * constants provider plus the current local date. A writer created before midnight therefore keeps
 * writing into the earlier day's folder. Each write appends the extension, creates the folder if
 * it is missing, and then asks ValidateFilePath for a name not yet taken.
 */
using System;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Newtonsoft.Json;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety
{
    internal class FileWriter
    {
        private const string OUTPUT_FOLDER = "Export";
        private readonly IConstantsProvider constantsProvider;
        private readonly string outputFolderPath;

        public FileWriter(IConstantsProvider constantsProvider)
        {
            this.constantsProvider = constantsProvider;
            // The date is taken once, formatted like 2024-03-09, so all files from this instance
            // share one subfolder.
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            outputFolderPath = System.IO.Path.Combine(constantsProvider.AppExportDirectoryPath, date);
        }

        public void WriteJsonFile(object data, string fileName, Formatting formatting)
        {
            // Callers pass the name without extension; the extension is added here.
            fileName += ".json";
            var folderPath = ValidateOrCreateFolderPath(outputFolderPath);
            var filePath = ValidateFilePath(System.IO.Path.Combine(folderPath, fileName));
            var json = JsonConvert.SerializeObject(data, formatting);
            System.IO.File.WriteAllText(filePath, json);
        }

        public void WriteSvgFile(string svgString, string fileName)
        {
            fileName += ".svg";
            var folderPath = ValidateOrCreateFolderPath(outputFolderPath);
            var filePath = ValidateFilePath(System.IO.Path.Combine(folderPath, fileName));
            System.IO.File.WriteAllText(filePath, svgString);
        }

        private string ValidateOrCreateFolderPath(string folderPath)
        {
            if (!System.IO.Directory.Exists(folderPath))
            {
                System.IO.Directory.CreateDirectory(folderPath);
            }
            return folderPath;
        }

        private string ValidateFilePath(string filePath)
        {
            var directory = System.IO.Path.GetDirectoryName(filePath);
            var filename = System.IO.Path.GetFileNameWithoutExtension(filePath);
            var extension = System.IO.Path.GetExtension(filePath);

            // Counting starts at 1 on the first clash: if plan.json and plan (1).json exist, the
            // loop tries plan (1).json and then settles on plan (2).json.
            int counter = 0;
            while (System.IO.File.Exists(filePath))
            {
                var name = $"{filename} ({++counter}){extension}";
                filePath = System.IO.Path.Combine(directory, name);
            }
            return filePath;
        }
    }
}
