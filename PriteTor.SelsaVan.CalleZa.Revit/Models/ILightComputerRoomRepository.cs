/*
 * Loads, stores and resets lighting rooms for a Revit document, optionally including linked
 * documents and filtering by element ids.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public interface ILightComputerRoomRepository
    {
        Task<List<ILightComputerRoom>> GetAllAsync(Document rootDocument, bool includeLinkedDocuments, ICollection<ElementId> elementIdsFilter);
        Task PutAsync(Document rootDocument, IList<ILightComputerRoom> lightcomputerRooms);
        /// <summary>
        /// Rooms are selected by their string Id values.
        /// </summary>
        Task ResetAsync(Document rootDocument, IList<string> ids);
    }
}
