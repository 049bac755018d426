/*
 * Keeps fire compartment records for a document in IDocumentInfoStorage under one key, as a
 * dictionary keyed by level unique id whose values are dictionaries keyed by compartment id. Every
 * public method reads the whole nested dictionary fresh and works on that copy. Each method that
 * changes it writes the whole dictionary back under the same key, so no state is held in the
 * service between calls.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;

using PriteTor.SelsaVan.CalleZa.Revit.Models;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Compartments
{
    internal class CompartmentService
    {
        /// <summary>
        /// Single storage key under which the whole level-to-compartments dictionary is read and
        /// written.
        /// </summary>
        private const string FIRE_SAFETY_COMPARTMENT_DICTIONARY_STORAGE_KEY = "FIRE_SAFETY_COMPARTMENT_DICTIONARY_STORAGE_KEY";

        private readonly IDocumentInfoStorage documentInfoStorage;

        public CompartmentService(IDocumentInfoStorage documentInfoStorage)
        {
            this.documentInfoStorage = documentInfoStorage;
        }

        /// <summary>
        /// Returns an empty dictionary for an unknown level. That new entry is added only to the
        /// dictionary just read, and this method never calls Write.
        /// </summary>
        public Dictionary<string, CompartmentSm> GetCompartmentByIdDictionaryByLevelId(Document document, string levelId)
        {
            var compartmentByIdDictionariesByLevelId = GetAllCompartmentByIdDictionariesByLevelId(document);

            if (!compartmentByIdDictionariesByLevelId.TryGetValue(levelId, out var result))
            {
                result = new Dictionary<string, CompartmentSm>();
                compartmentByIdDictionariesByLevelId[levelId] = result;
            }

            return result;
        }

        /// <summary>
        /// The level comes from compartmentSm.LevelUniqueId, and the level's inner dictionary is
        /// created if it is missing. A record with an Id already stored under that level replaces
        /// the earlier one.
        /// </summary>
        public void AddOrUpdateCompartment(Document document, CompartmentSm compartmentSm)
        {
            var compartmentByIdDictionariesByLevelId = GetAllCompartmentByIdDictionariesByLevelId(document);

            if (!compartmentByIdDictionariesByLevelId.TryGetValue(compartmentSm.LevelUniqueId, out var result))
            {
                result = new Dictionary<string, CompartmentSm>();
                compartmentByIdDictionariesByLevelId[compartmentSm.LevelUniqueId] = result;
            }

            result[compartmentSm.Id] = compartmentSm;

            documentInfoStorage.Write(document, FIRE_SAFETY_COMPARTMENT_DICTIONARY_STORAGE_KEY, compartmentByIdDictionariesByLevelId);
        }

        public void RemoveCompartment(Document document, CompartmentSm compartmentSm)
        {
            var compartmentByIdDictionariesByLevelId = GetAllCompartmentByIdDictionariesByLevelId(document);
            // If the level has no entry, the method returns without writing anything.
            if (!compartmentByIdDictionariesByLevelId.TryGetValue(compartmentSm.LevelUniqueId, out var result)) return;

            // Removing an id that is not present leaves the dictionary as it was, but it is still
            // written back.
            result.Remove(compartmentSm.Id);
            documentInfoStorage.Write(document, FIRE_SAFETY_COMPARTMENT_DICTIONARY_STORAGE_KEY, compartmentByIdDictionariesByLevelId);
        }

        /// <summary>
        /// Drops the level's entire inner dictionary in one step and then writes. Unlike the other
        /// methods, this one takes the document as its second argument.
        /// </summary>
        public void RemoveAllLevelCompartments(string levelId, Document rootDocument)
        {
            var compartmentByIdDictionariesByLevelId = GetAllCompartmentByIdDictionariesByLevelId(rootDocument);
            compartmentByIdDictionariesByLevelId.Remove(levelId);

            documentInfoStorage.Write(rootDocument, FIRE_SAFETY_COMPARTMENT_DICTIONARY_STORAGE_KEY, compartmentByIdDictionariesByLevelId);
        }

        /// <summary>
        /// Passes a new empty dictionary as the default value for documents that have nothing
        /// stored under the key yet.
        /// </summary>
        private Dictionary<string, Dictionary<string, CompartmentSm>> GetAllCompartmentByIdDictionariesByLevelId(Document document)
        {
            return documentInfoStorage.Read<Dictionary<string, Dictionary<string, CompartmentSm>>>(document, FIRE_SAFETY_COMPARTMENT_DICTIONARY_STORAGE_KEY, new Dictionary<string, Dictionary<string, CompartmentSm>>());
        }
    }
}
