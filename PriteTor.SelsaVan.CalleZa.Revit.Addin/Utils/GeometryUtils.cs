using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Utils
{
    /// <summary>
    /// Rotates about the origin in the XY plane; Z is carried through unchanged.
    /// </summary>
    internal static class GeometryUtils
    {
        /// <summary>
        /// angleRadians turns counter-clockwise. With the default 4 digits, (1,0,0) at pi/2
        /// gives (0,1,0) rather than (6.1E-17,1,0); pass null to keep full precision.
        /// </summary>
        public static XYZ RotatePoint2D(XYZ point, double angleRadians, int? digits = 4)
        {
            var sin = System.Math.Sin(angleRadians);
            var cos = System.Math.Cos(angleRadians);

            var result = new XYZ()
            {
                X = point.X * cos - point.Y * sin,
                Y = point.X * sin + point.Y * cos,
                Z = point.Z
            };

            if (digits != null)
            {
                result.X = System.Math.Round(result.X, digits.Value);
                result.Y = System.Math.Round(result.Y, digits.Value);
                result.Z = System.Math.Round(result.Z, digits.Value);
            }

            return result;
        }
    }
}
