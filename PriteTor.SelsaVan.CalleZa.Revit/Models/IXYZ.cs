/*
 * A mutable three-coordinate point.
 */
namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public interface IXYZ
    {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
    }
}
