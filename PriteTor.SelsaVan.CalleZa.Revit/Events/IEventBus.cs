/*
 * Publishes events and links event types to handler types for them.
 */
namespace PriteTor.SelsaVan.CalleZa.Revit.Events
{
    public interface IEventBus
    {
        void Publish<TEvent>(TEvent @event) where TEvent : IEvent;
        void Subscribe<TEvent, THandler>() where TEvent : IEvent where THandler : IEventHandler<TEvent>;
    }
}
