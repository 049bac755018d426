/*
 * Plain point of three doubles, written to JSON under lowercase keys x, y and z.
 */
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Newtonsoft.Json;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models
{
    internal class XYZ: IXYZ
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }
    }
}
