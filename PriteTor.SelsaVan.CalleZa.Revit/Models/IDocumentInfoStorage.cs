/*
 * Reads and writes keyed values stored per Revit document, with a fallback when reading.
 */
using Autodesk.Revit.DB;

namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public interface IDocumentInfoStorage
    {
        T Read<T>(Document document, string key, T defaultValue);
        void Write(Document document, string key, object value);
    }
}
