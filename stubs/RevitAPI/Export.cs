// Stand-in for Revit's 2D custom export (CustomExporter, IExportContext2D and their nodes): Revit is a
// CAD host that can't run here. Each element of the document and its links that the plan's cut
// plane crosses, in a category the view shows, is drawn as the outline of its bounding box.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Export calls Start, OnViewBegin, the walk of the document and its links, OnViewEnd and
    /// Finish in that order; each element the cut plane crosses gets a begin call, one closed
    /// outline of five points, and an end call.
    /// </summary>
    public class ViewNode { }
    public class LinkNode { }
    public class ElementNode
    {
        internal ElementNode(Document document, ElementId elementId) { Document = document; ElementId = elementId; }
        public Document Document { get; }
        public ElementId ElementId { get; }
    }
    public class CurveNode { }
    public class FaceNode { }
    public class FaceEdgeNode { }
    public class FaceSilhouetteNode { }
    public class InstanceNode { }
    public class LightNode { }
    public class LineSegment { }
    public class MaterialNode { }
    public class PolylineNode { }
    public class PolymeshTopology { }
    public class RPCNode { }
    public class TextNode { }
    public class PolylineSegments
    {
        private readonly IList<XYZ> vertices;
        internal PolylineSegments(IList<XYZ> vertices) { this.vertices = vertices; }
        public IList<XYZ> GetVertices() => vertices;
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
    }

    public interface IExportContext2D : IExportContext
    {
        RenderNodeAction OnElementBegin2D(ElementNode node);
        void OnElementEnd2D(ElementNode node);
        void OnPolylineSegments(PolylineSegments segments);
    }

    public class CustomExporter
    {
        private readonly Document document;
        private readonly IExportContext2D context;
        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document;
            // Revit's CustomExporter also takes a 3D IExportContext; this stub throws for any
            // context that is not an IExportContext2D.
            this.context = context as IExportContext2D ?? throw new ArgumentException("The stand-in exports 2D views only.");
        }

        public void Export(View view)
        {
            // Revit also exports 3D views; this stub throws unless the view is a ViewPlan.
            var plan = view as ViewPlan ?? throw new ArgumentException("The stand-in exports plan views only.");
            if (!context.Start()) return;
            if (context.OnViewBegin(new ViewNode()) == RenderNodeAction.Proceed)
                ExportDocument(plan, document, Transform.Identity);
            context.OnViewEnd(view.Id);
            context.Finish();
        }

        private void ExportDocument(ViewPlan plan, Document current, Transform toRoot)
        {
            foreach (var element in current.Elements.ToList())
            {
                if (context.IsCanceled()) return;
                if (element is RevitLinkInstance link)
                {
                    var node = new LinkNode();
                    if (context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                        ExportDocument(plan, link.GetLinkDocument(), toRoot.Multiply(link.GetTransform()));
                    context.OnLinkEnd(node);
                    continue;
                }
                // Rooms and spaces have no plan geometry of their own.
                var box = element is SpatialElement ? null : element.get_BoundingBox(plan);
                if (box == null || element.Category == null || plan.HiddenCategoryIds.Contains(element.Category.Id)) continue;
                var (min, max) = (toRoot.OfPoint(box.Min), toRoot.OfPoint(box.Max));
                if (plan.CutPlaneElevation < min.Z || plan.CutPlaneElevation > max.Z) continue;

                var elementNode = new ElementNode(current, element.Id);
                // As Revit documents RenderNodeAction: on Skip the element's geometry is not output,
                // and its end notification still comes.
                if (context.OnElementBegin2D(elementNode) != RenderNodeAction.Skip)
                {
                    var z = plan.CutPlaneElevation;
                    context.OnPolylineSegments(new PolylineSegments(new List<XYZ>
                    {
                        new XYZ(min.X, min.Y, z), new XYZ(max.X, min.Y, z), new XYZ(max.X, max.Y, z), new XYZ(min.X, max.Y, z), new XYZ(min.X, min.Y, z),
                    }));
                }
                context.OnElementEnd2D(elementNode);
            }
        }
    }
}
