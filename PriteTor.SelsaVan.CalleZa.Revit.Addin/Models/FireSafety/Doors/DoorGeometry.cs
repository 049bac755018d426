/*
 * Holds the plan polylines captured for one door, each as a flat list of rounded x,y values, keyed
 * by the door's UniqueId.
 */
using System.Collections.Generic;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors
{
    internal class DoorGeometry
    {
        public string UniqueId { get; set; }
        public List<List<double>> Elements { get; set; } = new List<List<double>>();
    }
}
