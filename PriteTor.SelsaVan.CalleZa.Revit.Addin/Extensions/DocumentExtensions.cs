/*
 * Collects the loaded linked documents reachable from a root document, recursively, each paired
 * with the transform that maps its coordinates into the root's coordinates. GetLinkedDocuments
 * walks the root's link instances and calls itself on each link's own document, so the transform
 * of a nested link is built by multiplying the transforms along its chain.
 */
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Extensions
{
    internal class LinkedDocumentInformation
    {
        public Document Document { get; set; }
        public Transform TransformToRoot { get; set; }
    }

    internal static class DocumentExtensions
    {
        /// <summary>
        /// Skips invalid link instances and unloaded links. A document placed by several link
        /// instances is listed once per instance, each time with its own transform.
        /// </summary>
        public static IList<LinkedDocumentInformation> GetLinkedDocuments(this Document rootDocument, bool includeThis, Transform baseTransform)
        {
            var result = new List<LinkedDocumentInformation>();

            if (includeThis)
            {
                result.Add(new LinkedDocumentInformation{Document = rootDocument, TransformToRoot = baseTransform});
            }

            var linkInstances = new FilteredElementCollector(rootDocument)
                .OfCategory(BuiltInCategory.OST_RvtLinks)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();

            foreach (var linkInstance in linkInstances)
            {
                // Deleted or otherwise invalid instances are skipped before their link document is
                // read.
                if (!linkInstance.IsValidObject) continue;

                var linkDoc = linkInstance.GetLinkDocument();
                // A null link document marks an unloaded link. Such a link contributes nothing,
                // including any links nested inside it.
                if (linkDoc == null || !linkDoc.IsValidObject)
                    continue;

                // Transform from the linked document coordinants to the rootDocument coordinants.
                // Also, add the additional transformations. To support potential nested links.
                var rootTransform = baseTransform.Multiply(linkInstance.GetTransform());
                result.Add(new LinkedDocumentInformation { Document = linkDoc, TransformToRoot = rootTransform });
                // Passes false because linkDoc was just added. Example: link A placed with T_A
                // contains link B placed with T_B; B's TransformToRoot is baseTransform × T_A ×
                // T_B.
                var subLinkResults = GetLinkedDocuments(linkDoc, false, rootTransform);
                result.AddRange(subLinkResults);
            }

            return result;
        }
    }
}
