/*
 * Turns the geometries of one loaded level into SVG text: room bounds, door elements and plan
 * segments each become a polyline tagged with a label and an element id. Coordinates arrive as
 * flat x,y lists, are paired, multiplied by a fixed scale and written with one decimal in en-US
 * format. Polylines are first collected with a z value and then written in ascending z order
 * between the opening and closing svg tags, after which the buffers are cleared for the next call.
 * The StringBuilder and node list are instance fields, so calls on one instance must not overlap.
 */
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety
{
    internal class FireSafetySvgBuilder
    {
        private const double inchToFeetFactor = 12;
        /// <summary>
        /// With lineWeightScale 1800 the default stroke width is 0.0003 × 1800 = 0.54, written as
        /// 0.5 after rounding.
        /// </summary>
        private const double defaultLineWeight = 0.0003;
        
        private const double viewScale = 100;
        private const double dpi = 300;

        /// <summary>
        /// en-US keeps a point as decimal separator, which matters because commas separate x and y
        /// in the points attribute.
        /// </summary>
        readonly System.IFormatProvider formatProvider;
        readonly StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Each entry is a finished polyline element and its z value, which sets drawing order.
        /// </summary>
        readonly List<(string, double)> nodes = new List<(string, double)>();

        /// <summary>
        /// Every coordinate is multiplied by this factor; the point (1.25, 2) becomes "45,72".
        /// </summary>
        readonly double scale = 36;
        readonly double lineWeightScale = 1800;

        public FireSafetySvgBuilder()
        {
            this.formatProvider = new CultureInfo("en-US");
        }
        /// <summary>
        /// Every room and door geometry id must exist in RoomsById and DoorsById of the given
        /// state, otherwise the indexer throws KeyNotFoundException.
        /// </summary>
        public string GetLevelGeometrySvg(
            LevelGeometries levelGeometries,
            FireSafetyState fireSafetyData)
        {
            this.InitSvg();

            foreach (var roomGeometry in levelGeometries.Rooms)
            {
                var room = fireSafetyData.RoomsById[roomGeometry.UniqueId];

                foreach (var boundList in roomGeometry.Bounds)
                {
                    // Room bounds are closed polylines, while door elements and plan segments
                    // below stay open.
                    this.AddPolyline(boundList,
                        0,
                        true,
                        room.Name,
                        roomGeometry.UniqueId,
                        0,
                        "black",
                        "none");
                }
            }
            foreach (var doorGeometry in levelGeometries.Doors)
            {
                var door = fireSafetyData.DoorsById[doorGeometry.UniqueId];

                foreach (var doorElementList in doorGeometry.Elements)
                {
                    this.AddPolyline(
                        doorElementList,
                        0,
                        false,
                        $"{door.FamilyName}-{door.Name}",
                        doorGeometry.UniqueId,
                        0,
                        "black",
                        "none");
                }
            }

            foreach (var planGeometryElementList in levelGeometries.PlanGeometrySegments)
            {
                // The null element id ends up as an empty ElementId attribute, since
                // Convert.ToString returns an empty string for null.
                this.AddPolyline(
                        planGeometryElementList,
                        0,
                        false,
                        $"PlanGeometrySegments",
                        null,
                        0,
                        "black",
                        "none");
            }

            var svgString = this.GetSvgString();
            ClearSvgData();

            return svgString;
        }
        private string GetSvgString()
        {
            // Every polyline here has z 0, and OrderBy is stable, so insertion order stays: rooms,
            // then doors, then plan segments.
            var nodesSorted = nodes.OrderBy(node => node.Item2);
            foreach (var node in nodesSorted)
            {
                this.sb.AppendLine(node.Item1);
            }

            this.CloseSvg();
            return sb.ToString();
        }
        private void ClearSvgData()
        {
            this.sb.Clear();
            this.nodes.Clear();
        }

        private FireSafetySvgBuilder AddPolyline(
            IList<double> points,
            double z,
            bool autoClose,
            string generatedBy,
            string elementId,
            double strokeWidth = 0,
            string stroke = "black",
            string fill = "none")
        {
            // Values are grouped by index / 2 into (x, y) pairs; with an odd count the last group
            // has one value, used for both. Example: [1, 2, 3, 4, 5] gives (1,2), (3,4), (5,5).
            var finalPoints =
            points
            .Select((value, index) => new { value, index })
            .GroupBy(item => item.index / 2)
            .Select(group => (group.First().value, group.Last().value))
            .ToList();
            // With fewer than two points nothing is added; with exactly two the line is never
            // closed, since closing would only retrace it.
            if (finalPoints.Count < 2) return this;
            if (finalPoints.Count == 2) autoClose = false;

            var coordinates = new List<string>();
            foreach (var point in finalPoints)
            {
                this.ConvertPointWithScaleToString(point, ref coordinates);
            }

            if (autoClose)
            {
                this.ConvertPointWithScaleToString(finalPoints.First(), ref coordinates);
            }
            var pointsString = string.Join(" ", coordinates);

            // A width of 0 means the default weight; any other width is scaled, so 0.001 becomes
            // 1.8.
            if (strokeWidth == 0)
            {
                strokeWidth = defaultLineWeight * lineWeightScale;
            }
            else
            {
                strokeWidth *= lineWeightScale;
            }

            // The argument order fixes the indices 0 to 3 used in the element below.
            var formatedValues = this.FormatValuesToString(stroke, strokeWidth, generatedBy, elementId);

            // The formatted strings are XML-escaped; fill is inserted into its attribute as it is.
            fill = fill ?? "none";
            this.nodes.Add(
                       ($"<polyline points=\"{pointsString}\" " +
                       $"style=\"stroke:{formatedValues[0]};stroke-width:{formatedValues[1]};fill:{fill}\" " +
                       $"generated_by=\"{formatedValues[2]}\" ElementId=\"{formatedValues[3]}\"/>",
                       z));

            return this;
        }
        private FireSafetySvgBuilder InitSvg()
        {
            this.sb.AppendLine("<svg xmlns=\"http://www.w3.org/2000/svg\">");

            return this;
        }
        private FireSafetySvgBuilder CloseSvg()
        {
            this.sb.AppendLine("</svg>");
            return this;
        }
       
        /// <summary>
        /// Doubles are rounded to one decimal with Math.Round's default to-even midpoint rule, so
        /// 0.54 becomes 0.5; strings are XML-escaped; both are written back into the values array
        /// before conversion.
        /// </summary>
        private List<string> FormatValuesToString(params object[] values)
        {
            var valueDecimalsCount = 1;

            var result = new List<string>();
            for (int i = 0; i < values.Count(); i++)
            {
                if (values[i] is double doubleValue)
                {
                    values[i] = Math.Round(doubleValue, valueDecimalsCount);
                }
                else if (values[i] is string stringValue)
                {
                    values[i] = System.Security.SecurityElement.Escape(stringValue);
                }

                result.Add(Convert.ToString(values[i], this.formatProvider));
            }

            return result;
        }

        /// <summary>
        /// Scales the pair and formats it as "x,y"; for example (0.5, 1) gives 18 and 36, added as
        /// "18,36".
        /// </summary>
        private void ConvertPointWithScaleToString((double x, double y) point, ref List<string> pointsStrings)
        {
            var x = point.x * this.scale;
            var y = point.y * this.scale;

            var formatedValues = this.FormatValuesToString(x, y);
            pointsStrings.Add($"{formatedValues[0]},{formatedValues[1]}");
        }
    }
}
