/*
 * An asynchronous handler for one event type, returning a task per event.
 */
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Events
{
    public interface IEventHandler<in TEvent> where TEvent : IEvent
    {
        Task  HandleAsync(TEvent @event);
    }
}
