/*
 * Carries one room between the add-in and the light computer web app as JSON. The JsonProperty
 * names fix the wire format: a C# property can be renamed freely, but changing an attribute string
 * breaks the exchange. Point data is declared through IXYZ, so the nested XyzConverter is attached
 * per item to the two point properties and builds concrete XYZ objects when reading. When writing,
 * the converter is bypassed and each point is serialized by its runtime type.
 */
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models
{
    /// <summary>
    /// One room as the light computer web app sees it; the repository fills the model values and
    /// keeps the user settings in the document.
    /// </summary>
    internal class LightComputerRoom : ILightComputerRoom
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("typeName")]
        public string TypeName { get; set; }
        [JsonProperty("levelName")]
        public string LevelName { get; set; }
        /// <summary>
        /// File name, without extension, of the model that holds the room (a link's for linked rooms).
        /// </summary>
        [JsonProperty("documentName")]
        public string DocumentName { get; set; }
        [JsonProperty("areaM2")]
        public double AreaM2 { get; set; }
        [JsonProperty("perimeterM")]
        public double PerimeterM { get; set; }
        [JsonProperty("absoluteHeightMeters")]
        public double AbsoluteHeightMeters { get; set; }
        [JsonProperty("utilizationFactor")]
        public double UtilizationFactor { get; set; }
        [JsonProperty("maintenanceFactor")]
        public double MaintenanceFactor { get; set; }
        [JsonProperty("targetIlluminanceLux")]
        public double TargetIlluminanceLux { get; set; }
        [JsonProperty("targetWorkplaneHeightMeters")]
        public double TargetWorkplaneHeightMeters { get; set; }
        [JsonProperty("targetLuminaireHeightmm")]
        public double TargetLuminaireHeightmm { get; set; }
        [JsonProperty("targetLuminaireId")]
        public string TargetLuminaireId { get; set; }
        /// <summary>
        /// Newtonsoft reads these values back as its own types, not as the types that were written:
        /// long, double, string, or JObject and JArray for nested data. Consumers must convert
        /// them.
        /// </summary>
        [JsonProperty("targetLuminaireOptionValues")]
        public Dictionary<string, object> TargetLuminaireOptionValues { get; set; }
        /// <summary>
        /// ItemConverterType applies to each loop here, so ReadJson gets IEnumerable&lt;IXYZ&gt; as
        /// objectType and takes the list branch. The List&lt;XYZ&gt; it returns fits that type
        /// through covariance.
        /// </summary>
        [JsonProperty("bounds", ItemConverterType = typeof(XyzConverter))]
        public IEnumerable<IEnumerable<IXYZ>> Bounds { get; set; }
        [JsonProperty("isUserDefinedGridCount")]
        public bool IsUserDefinedGridCount { get; set; }
        [JsonProperty("userDefinedGridCountX")]
        public int UserDefinedGridCountX { get; set; }
        [JsonProperty("userDefinedGridCountY")]
        public int UserDefinedGridCountY { get; set; }
        [JsonProperty("isUserDefinedGridSize")]
        public bool IsUserDefinedGridSize { get; set; }
        [JsonProperty("userDefinedGridSizeXmm")]
        public double UserDefinedGridSizeXmm { get; set; }
        [JsonProperty("userDefinedGridSizeYmm")]
        public double UserDefinedGridSizeYmm { get; set; }
        [JsonProperty("minimalDistanceFromBoundsmm")]
        public double MinimalDistanceFromBoundsmm { get; set; }
        /// <summary>
        /// Here the converter sees each point, so objectType is IXYZ and every item becomes one
        /// XYZ.
        /// </summary>
        [JsonProperty("calculatedPlacementPoints", ItemConverterType = typeof(XyzConverter))]
        public IEnumerable<IXYZ> CalculatedPlacementPoints { get; set; }
        [JsonProperty("calculatedPlacementRotationAngleDegrees")]
        public double CalculatedPlacementRotationAngleDegrees { get; set; }
        [JsonProperty("additionalStorage")]
        public string AdditionalStorage { get; set; }

        /// <summary>
        /// Newtonsoft can't create an IXYZ, so points (and lists of points) are read as <see cref="XYZ"/>.
        /// </summary>
        private class XyzConverter : JsonConverter
        {
            public override bool CanWrite => false;
            /// <summary>
            /// Returning true for every type is enough because the converter is only attached
            /// through ItemConverterType on the two point properties.
            /// </summary>
            public override bool CanConvert(Type objectType) => true;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return objectType == typeof(IXYZ)
                    ? serializer.Deserialize<XYZ>(reader)
                    : serializer.Deserialize<List<XYZ>>(reader);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Never reached while CanWrite is false, since Newtonsoft then writes these
                // properties without the converter.
                throw new NotSupportedException();
            }
        }
    }
}
