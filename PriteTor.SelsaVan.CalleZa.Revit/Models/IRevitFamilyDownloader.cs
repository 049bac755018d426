/*
 * Downloads a Revit family from a URL into a document, told whether a transaction is already open.
 */
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public interface IRevitFamilyDownloader
    {
        Task<Autodesk.Revit.DB.Family> DownloadFamilyAsync(Autodesk.Revit.UI.UIDocument document, string url, bool transactionAlreadyOpen);
    }
}
