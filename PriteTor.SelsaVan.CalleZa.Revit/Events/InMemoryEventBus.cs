/*
 * Delivers events in process by asking the dependency injection container for every registered
 * handler of the event's type and calling each one. Handlers are registered with the container, so
 * subscribing through this class has no effect.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace PriteTor.SelsaVan.CalleZa.Revit.Events
{
    public class InMemoryEventBus : IEventBus
    {
        private readonly IServiceProvider serviceProvider;

        public InMemoryEventBus(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public void Publish<TEvent>(TEvent @event) where TEvent : IEvent
        {
            var handlerType = typeof(IEventHandler<TEvent>);
            // The container returns every registration of the closed handler type, so registering
            // several handlers for one event fans it out to all of them.
            var handlers = serviceProvider.GetServices(handlerType);

            foreach (var handler in handlers)
            {
                if (handler is IEventHandler<TEvent> typedHandler)
                {
                    // The returned task is not awaited, so Publish returns before asynchronous
                    // handler work finishes.
                    typedHandler.HandleAsync(@event);
                }
            }
        }

        public void Subscribe<TEvent, THandler>()
            where TEvent : IEvent
            where THandler : IEventHandler<TEvent>
        {
            // Not used in this implementation since DI container handles registration
        }
    }
}
