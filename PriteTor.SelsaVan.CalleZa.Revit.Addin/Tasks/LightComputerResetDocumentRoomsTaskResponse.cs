/*
 * Holds the rooms returned by a reset-rooms task, serialized under JSON key "rooms" and starting
 * empty instead of null.
 */
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    class LightComputerResetDocumentRoomsTaskResponse
    {
        [JsonProperty("rooms")]
        public IEnumerable<ILightComputerRoom> Rooms { get; set; } = new List<ILightComputerRoom>();
    }
}
