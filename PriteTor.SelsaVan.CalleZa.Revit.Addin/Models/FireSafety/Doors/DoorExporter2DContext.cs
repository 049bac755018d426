/*
 * Implements Revit's IExportContext2D to collect doors and plan line work while a view is exported
 * in 2D. OnElementBegin2D decides whether the current element is a door. For a door, it pushes a
 * Door carrying its metadata together with an empty DoorGeometry. OnPolylineSegments sends each
 * polyline's rounded X,Y vertices either to the door on top of the stack or to
 * PlanGeometrySegments. OnElementEnd2D pops the pair and keeps the door only if it received at
 * least one polyline. The other callbacks just proceed or do nothing.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;

using PriteTor.SelsaVan.CalleZa.Revit.Models;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors
{
    internal class DoorExporter2DContext : IExportContext2D
    {
        /// <summary>
        /// Multiplier applied to feet values from the model; it is taken from the constants
        /// provider.
        /// </summary>
        private readonly double FEET_TO_METER;
        /// <summary>
        /// Number of decimal places that every exported coordinate is rounded to.
        /// </summary>
        private readonly int COORDS_ROUNDING_DIGITS;

        /// <summary>
        /// The two stacks are always pushed and popped together, so the top Door and the top
        /// DoorGeometry belong to the same element.
        /// </summary>
        private readonly Stack<Door> doorStack = new Stack<Door>();
        private readonly Stack<DoorGeometry> doorGeometryStack = new Stack<DoorGeometry>();

        /// <summary>
        /// Set at each OnElementBegin2D call and read by OnPolylineSegments to decide where
        /// polyline vertices go.
        /// </summary>
        private bool element2DIsDoor = false;

        public List<Door> DoorData { get; private set; } = new List<Door>();
        public List<DoorGeometry> DoorGeometries { get; private set; } = new List<DoorGeometry>();

        /// <summary>
        /// Each entry is one polyline flattened as x0, y0, x1, y1, and so on.
        /// </summary>
        public List<List<double>> PlanGeometrySegments { get; private set; } = new List<List<double>>();

        public DoorExporter2DContext(IConstantsProvider constantsProvider)
        {
            FEET_TO_METER = constantsProvider.FEET_TO_METER;
            COORDS_ROUNDING_DIGITS = constantsProvider.COORDS_ROUNDING_DIGITS;
        }

        /// <summary>
        /// Returning true lets the export run. IsCanceled always returns false, so the export is
        /// never stopped from this context.
        /// </summary>
        public bool Start()
        {
            return true;
        }
        public void Finish()
        {
        }

        public bool IsCanceled()
        {
            return false;
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnCurve(CurveNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnElementBegin2D(ElementNode node)
        {
            var doc = node.Document;
            var element = doc.GetElement(node.ElementId);
            element2DIsDoor = IsDoor(element);

            // Non-door elements push nothing, which keeps the door and geometry stacks paired; they
            // proceed so that their polylines reach the plan line work.
            if (!element2DIsDoor) return RenderNodeAction.Proceed;

            // This cast cannot yield null, because IsDoor has already confirmed that the element
            // is a FamilyInstance.
            var doorFamilyInstance = element as FamilyInstance;

            var door = new Door();
            door.Id = doorFamilyInstance.Id.ToString();
            door.UniqueId = doorFamilyInstance.UniqueId;
            door.FamilyName = doorFamilyInstance.Symbol.FamilyName;
            door.Name = doorFamilyInstance.Name;
            // Each component is rounded separately; for example, 0.70710678 rounded to 3 digits
            // gives 0.707.
            door.LeafOrientation = new XYZ()
            {
                X = Math.Round(doorFamilyInstance.FacingOrientation.X, COORDS_ROUNDING_DIGITS),
                Y = Math.Round(doorFamilyInstance.FacingOrientation.Y, COORDS_ROUNDING_DIGITS),
                Z = Math.Round(doorFamilyInstance.FacingOrientation.Z, COORDS_ROUNDING_DIGITS),
            };
            door.HingeOrientation = new XYZ()
            {
                X = Math.Round(doorFamilyInstance.HandOrientation.X, COORDS_ROUNDING_DIGITS),
                Y = Math.Round(doorFamilyInstance.HandOrientation.Y, COORDS_ROUNDING_DIGITS),
                Z = Math.Round(doorFamilyInstance.HandOrientation.Z, COORDS_ROUNDING_DIGITS),
            };

            // Only point-based doors get a location. For any other door, LocationPointM keeps its
            // default value.
            var locationPoint = doorFamilyInstance.Location as LocationPoint;
            if (locationPoint != null)
            {
                // For example, with a factor of 0.3048, a point at X = 10 ft gives 3.048.
                door.LocationPointM = new XYZ()
                {
                    X = Math.Round(locationPoint.Point.X * FEET_TO_METER, COORDS_ROUNDING_DIGITS),
                    Y = Math.Round(locationPoint.Point.Y * FEET_TO_METER, COORDS_ROUNDING_DIGITS),
                    Z = Math.Round(locationPoint.Point.Z * FEET_TO_METER, COORDS_ROUNDING_DIGITS),
                };
            }

            var wall = doorFamilyInstance.Host as Wall;
            if (wall != null)
            {
                // Wall width is in feet. For example, 0.5 ft × 0.3048 × 1000 gives 152.4 mm.
                door.WallThickness_MM = wall.Width * FEET_TO_METER * 1000;
            }

            doorStack.Push(door);

            var doorGeometry = new DoorGeometry();
            doorGeometry.UniqueId = door.UniqueId;

            doorGeometryStack.Push(doorGeometry);

            // Proceed, so that the door's polylines reach its geometry.
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd2D(ElementNode node)
        {
            // Guards against an end call that has no pushed door, such as a non-door element.
            if (doorGeometryStack.Count == 0) return;

            var geometry = doorGeometryStack.Pop();
            var door = doorStack.Pop();
            // A door that received no polylines during its element is dropped, and its pair is
            // discarded.
            if (geometry.Elements.Count == 0) return;

            DoorData.Add(door);
            DoorGeometries.Add(geometry);
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            return RenderNodeAction.Proceed;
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
            return RenderNodeAction.Proceed;
        }

        public void OnPolylineSegments(PolylineSegments segments)
        {
            // Only X and Y are kept, and they are rounded but not multiplied by FEET_TO_METER.
            // Both branches produce the same flat list and differ only in where it is stored.
            if (element2DIsDoor)
            {
                var vertices = segments.GetVertices();
                var result = new List<double>();

                foreach (var vertex in vertices)
                {
                    result.AddRange(new double[] { Math.Round(vertex.X, COORDS_ROUNDING_DIGITS), Math.Round(vertex.Y, COORDS_ROUNDING_DIGITS) });
                }

                // Peek assumes that a door pair was pushed by the latest door OnElementBegin2D
                // call.
                var doorGeometry = doorGeometryStack.Peek();
                doorGeometry.Elements.Add(result);
            }
            else
            {
                var vertices = segments.GetVertices();
                var result = new List<double>();

                foreach (var vertex in vertices)
                {
                    result.AddRange(new double[] { Math.Round(vertex.X, COORDS_ROUNDING_DIGITS), Math.Round(vertex.Y, COORDS_ROUNDING_DIGITS) });
                }

                PlanGeometrySegments.Add(result);
            }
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

        /// <summary>
        /// Returns false for a null element or category. An element counts as a door only if it is
        /// in the Doors category and is also a FamilyInstance.
        /// </summary>
        private bool IsDoor(Element element)
        {
            if (element?.Category == null) return false;
            if (element.Category.Id.IntegerValue != (int)BuiltInCategory.OST_Doors) return false;
            if (!(element is FamilyInstance)) return false;

            return true;
        }
    }
}
