/*
 * Counts, during a 2D export of a view, how many elements belong to a given set of built-in
 * categories, without collecting any geometry. Start resets the count, OnViewBegin lets the view
 * proceed, and OnElementBegin2D looks up each element's category, counting and proceeding only for
 * matches. The other callbacks either return Skip, which tells the exporter not to descend into
 * that node, or do nothing. Read IteratedCount after the export has run; running the same instance
 * again starts from zero because Start resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors
{
    /// <summary>
    /// Context to handle exports. This is 'dry' in the sense that it is just a counter that implements everything necessary.
    /// </summary>
    internal class DoorExporter2DContextDryCounter : IExportContext2D
    {
        /// <summary>
        /// Number of matching elements seen since the last Start; only this class writes it.
        /// </summary>
        public int IteratedCount { get; private set; }

        /// <summary>
        /// Held by reference, so changes the caller makes to the set after construction still
        /// affect which elements are counted.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<BuiltInCategory> categories;

        public DoorExporter2DContextDryCounter(System.Collections.Generic.HashSet <BuiltInCategory> categories)
        {
            this.categories = categories;
        }

        public bool Start()
        {
            // Without this reset a second export with the same context would add to the earlier
            // total; returning true lets the export begin.
            IteratedCount = 0;
            return true;
        }

        public void Finish()
        {

        }

        public bool IsCanceled()
        {
            // The export always runs to its end, as this context never requests cancellation.
            return false;
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // Linked models are not entered, so their elements are never counted.
            return RenderNodeAction.Skip;
        }

        public void OnLinkEnd(LinkNode node)
        {
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // The view proceeds, or no element callback would run.
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnElementBegin(ElementId elementId) 
        {
            // The 3D element callback; only the 2D one below does the counting.
            return RenderNodeAction.Skip;
        }

        public void OnElementEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnCurve(CurveNode node)
        {
            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnElementBegin2D(ElementNode node)
        {
            // The element is resolved from the node's own document and id, and its built-in
            // category is checked against the filter. Example: with the set {OST_Doors}, a door
            // raises the count from 0 to 1 and proceeds, while a wall returns Skip and leaves the
            // count unchanged.
            var doc = node.Document;
            var element = doc.GetElement(node.ElementId);
            var builtinCat = element.Category.BuiltInCategory;
            if (!categories.Contains(builtinCat))
                return RenderNodeAction.Skip;
            // Counted here, as the end call comes for skipped elements too.
            IteratedCount++;
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd2D(ElementNode node)
        {
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Skip;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node) 
        {
            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node) 
        {
            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Instance contents are not entered; the element owning them was already counted in
            // OnElementBegin2D.
            return RenderNodeAction.Skip;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnLineSegment(LineSegment segment)
        {
        }

        public void OnMaterial(MaterialNode node)
        {
        }

        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            return RenderNodeAction.Skip;
        }

        public void OnPolylineSegments(PolylineSegments segments)
        {
        }

        public void OnPolymesh(PolymeshTopology node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }

        public void OnText(TextNode node)
        {
        }
    }
}
