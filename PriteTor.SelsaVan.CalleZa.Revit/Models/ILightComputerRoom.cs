/*
 * Describes one room for lighting computation: its identity, level, area, perimeter, height,
 * outline, the lighting targets and factors, the chosen luminaire with its option values, optional
 * user overrides for the placement grid, and the computed placement points and rotation. Unit
 * suffixes in member names mark the unit of each value.
 */
using System.Collections.Generic;

namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public interface ILightComputerRoom
    {
        string Id { get; set; }
        string Name { get; set; }
        string TypeName { get; set; }
        string LevelName { get; set; }
        double AreaM2 { get; set; }
        double PerimeterM { get; set; }
        double AbsoluteHeightMeters { get; set; }
        double UtilizationFactor { get; set; }
        double MaintenanceFactor { get; set; }
        double TargetIlluminanceLux { get; set; }
        double TargetWorkplaneHeightMeters { get; set; }
        double TargetLuminaireHeightmm { get; set; }
        string TargetLuminaireId { get; set; }
        Dictionary<string, object> TargetLuminaireOptionValues { get; set; }
        /// <summary>
        /// A sequence of point sequences rather than a single flat list of points.
        /// </summary>
        IEnumerable<IEnumerable<IXYZ>> Bounds { get; set; }

        /// <summary>
        /// Each flag is paired with the X and Y values beneath it.
        /// </summary>
        bool IsUserDefinedGridCount { get; set; }
        int UserDefinedGridCountX { get; set; }
        int UserDefinedGridCountY { get; set; }
        
        bool IsUserDefinedGridSize { get; set; }
        double UserDefinedGridSizeXmm { get; set; }
        double UserDefinedGridSizeYmm { get; set; }
        
        double MinimalDistanceFromBoundsmm { get; set; }
        /// <summary>
        /// Computed placement results, kept beside the inputs.
        /// </summary>
        IEnumerable<IXYZ> CalculatedPlacementPoints { get; set; }
        double CalculatedPlacementRotationAngleDegrees { get; set; }
        string AdditionalStorage { get; set; }
    }
}
