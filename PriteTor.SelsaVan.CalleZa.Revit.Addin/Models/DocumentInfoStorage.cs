/*
 * Persists small per-document values inside the Revit file, so they travel with the model. Read
 * and Write share GetSchema, which looks up the schema by the add-in GUID and builds it only when
 * none is known yet. Write reads the existing map, replaces one key and stores the whole entity
 * back, so the other keys survive. Values round-trip through Newtonsoft JSON, so T must be a type
 * it can rebuild.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models
{
    /// <summary>
    /// Keeps each key's value as JSON in the extensible storage of the document's project
    /// information: one schema with one string-to-string map field.
    /// </summary>
    internal class DocumentInfoStorage : IDocumentInfoStorage
    {
        private const string SCHEMA_NAME = "CalleZaDocumentInfo";
        private const string FIELD_NAME = "ValueByKey";

        private readonly IConstantsProvider constantsProvider;

        public DocumentInfoStorage(IConstantsProvider constantsProvider)
        {
            this.constantsProvider = constantsProvider;
        }

        public T Read<T>(Document document, string key, T defaultValue)
        {
            var entity = document.ProjectInformation.GetEntity(GetSchema());
            if (!entity.IsValid())
                return defaultValue;

            var valueByKey = entity.Get<IDictionary<string, string>>(FIELD_NAME);
            // An absent key gives defaultValue, but a key whose stored JSON is null gives
            // default(T) instead.
            return valueByKey.TryGetValue(key, out var json) ? JsonConvert.DeserializeObject<T>(json) : defaultValue;
        }

        /// <summary>
        /// Like every change of a Revit document, this needs the caller's open transaction.
        /// </summary>
        public void Write(Document document, string key, object value)
        {
            var schema = GetSchema();
            var entity = document.ProjectInformation.GetEntity(schema);
            if (!entity.IsValid())
                entity = new Entity(schema);

            var valueByKey = entity.Get<IDictionary<string, string>>(FIELD_NAME);
            valueByKey[key] = JsonConvert.SerializeObject(value);
            entity.Set(FIELD_NAME, valueByKey);
            document.ProjectInformation.SetEntity(entity);
        }

        private Schema GetSchema()
        {
            // The schema is found by the add-in GUID alone, so changing AddinGuidString leaves
            // values written under the old GUID unreadable here.
            var guid = new Guid(constantsProvider.AddinGuidString);
            var schema = Schema.Lookup(guid);
            if (schema != null)
                return schema;

            var builder = new SchemaBuilder(guid);
            builder.SetSchemaName(SCHEMA_NAME);
            builder.SetVendorId(constantsProvider.AddinVendor);
            builder.AddMapField(FIELD_NAME, typeof(string), typeof(string));
            return builder.Finish();
        }
    }
}
