/*
 * A window that can be shown, closed and queried for visibility.
 */
namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public interface IMainWindow
    {
        bool IsVisible { get; }
        bool Show();
        bool Close();
    }
}
