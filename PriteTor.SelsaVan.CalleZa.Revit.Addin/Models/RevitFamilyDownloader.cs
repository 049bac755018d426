/*
 * Downloads a family file from a URL into a fixed folder and loads it into the active document, or
 * returns a loaded family that has the same name. DownloadFamilyAsync calls DownloadFileAsync to
 * fetch and name the file. It sends .zip archives to ExtractZipRfa, which picks an .rfa file
 * inside, and then loads the result. It opens its own transaction only when the caller says none
 * is open, and it reports every failure as a plain Exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PriteTor.SelsaVan.CalleZa.Revit.Models;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models
{
    internal class RevitFamilyDownloader : IRevitFamilyDownloader
    {
        private string downloadFolder;

        public RevitFamilyDownloader(string downloadFolder)
        {
            this.downloadFolder = downloadFolder;
        }

        public async Task<Family> DownloadFamilyAsync(UIDocument uiDocument, string url, bool transactionAlreadyOpen)
        {
            Document doc = uiDocument.Document;
            if (doc is null)
                throw new Exception("Not a valid document.");


            // The file is downloaded even when the family is already loaded, because the family
            // name is only known from the file name.
            var path = await DownloadFileAsync(url);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            string rfaPath = null;
            // Compared in lower case, so ".RFA" and ".ZIP" are known too.
            if (ext == ".rfa")
            {
                rfaPath = path;
            }
            else if (ext == ".zip")
            {
                rfaPath = ExtractZipRfa(path);
            }

            if (string.IsNullOrWhiteSpace(rfaPath))
            {
                throw new Exception($"{url} is pointing to an unkown file format.");
            }

            // A family counts as loaded when its name equals the .rfa file name without extension.
            var familyName = Path.GetFileNameWithoutExtension(rfaPath);
            var existingFamilies = new FilteredElementCollector(doc).OfClass(typeof(Family));
            var existingFamily = existingFamilies.Where(f => f.Name == familyName).FirstOrDefault() as Family;
            if (existingFamily == null)
            {
                Transaction tx = null;
                // When transactionAlreadyOpen is true, the caller must hold an active transaction,
                // because LoadFamily changes the document.
                if (!transactionAlreadyOpen)
                {
                    tx = new Transaction(doc);
                    tx.Start("Load CalleZa Family.");
                }
                try
                {
                    // The result flag is not read; success is judged by existingFamily being set.
                    doc.LoadFamily(rfaPath, UIDocument.GetRevitUIFamilyLoadOptions(), out existingFamily);
                    tx?.Commit();
                }
                finally
                {
                    // Disposing rolls back a transaction that LoadFamily left uncommitted by throwing.
                    tx?.Dispose();
                }
            }

            if (existingFamily is null)
                throw new Exception("Failed to load the Family.");

            return existingFamily;
        }

        private async Task<string> DownloadFileAsync(string url)
        {
            Directory.CreateDirectory(downloadFolder);
            using (var client = new System.Net.WebClient())
            {
                System.Net.SecurityProtocolType defaultSecurityProtocol = System.Net.ServicePointManager.SecurityProtocol;
                // Sets the process-wide protocol to TLS 1.2 for this download; the next line puts
                // the old value back once DownloadData returns.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var data = client.DownloadData(url);
                System.Net.ServicePointManager.SecurityProtocol = defaultSecurityProtocol;

                var header = client.ResponseHeaders["Content-Disposition"] ?? string.Empty;
                var filename = "";
                // LastIndexOf picks the final "filename=", and the value ends at the next ';', so for
                // attachment; filename="a.rfa"; size=1 the name is a.rfa.
                var index = header.LastIndexOf("filename=", StringComparison.OrdinalIgnoreCase);
                if (index > -1)
                {
                    filename = header.Substring(index + "filename=".Length).Split(';')[0].Trim().Trim('"');
                }

                if (string.IsNullOrWhiteSpace(filename))
                {
                    // With no usable Content-Disposition name, the last segment of the URL is used
                    // as the name.
                    filename = url.Split('/').LastOrDefault();
                }

                // Keeps only the final name part, so a header value of x/y.rfa becomes y.rfa.
                filename = Path.GetFileName(filename ?? string.Empty);
                if (filename == "." || filename == "..")
                {
                    throw new Exception($"{url} is pointing to an invalid file name.");
                }

                var filePath = Path.Combine(downloadFolder, filename);
                // An earlier download with the same name is replaced.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                File.WriteAllBytes(filePath, data);
                return filePath;
            }
        }

        private string ExtractZipRfa(string zipPath)
        {
            var directory = Path.GetDirectoryName(zipPath);
            // Extracts next to the archive into a folder named after it, for example
            // C:\dl\pack.zip into C:\dl\pack. The folder is deleted first because
            // ExtractToDirectory throws when a file already exists there.
            var extractedPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(zipPath));
            if (Directory.Exists(extractedPath))
            {
                Directory.Delete(extractedPath, true);
            }

            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractedPath);
            // Only the top level of the extracted folder is searched, and the first .rfa file
            // found is used.
            var rfaPath = Directory.GetFiles(extractedPath, "*.rfa").FirstOrDefault();

            if (string.IsNullOrWhiteSpace(rfaPath))
            {
                throw new Exception($".zip does not contain a valid .rfa file.");
            }

            return rfaPath;
        }
    }
}
