/*
 * Registers a class as a singleton and also under each interface it implements, so resolving any
 * of those interfaces returns the same instance as resolving the class. The second overload builds
 * that instance with a factory, leaves existing registrations untouched and skips IDisposable.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;
using System.Linq;

namespace PriteTor.SelsaVan.CalleZa.Revit.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static void AddSingletonAllInterfaces<T>(this IServiceCollection collection) where T : class
        {
            // These use AddSingleton, so calling this twice for one type adds duplicate
            // registrations.
            collection.AddSingleton<T>();
            var interfaces = typeof(T).GetInterfaces();

            foreach (var i in interfaces)
            {
                // Each interface entry forwards to the class registration. For example, a class
                // implementing IA and IB yields one object for T, IA and IB.
                collection.AddSingleton(i, provider => provider.GetRequiredService<T>());
            }
        }
        public static IServiceCollection AddSingletonAllInterfaces<T>(this IServiceCollection services, Func<IServiceProvider, T> factory) where T : class
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));

            // TryAdd keeps an earlier registration of T, so the factory is ignored in that case.
            services.TryAddSingleton<T>(sp => factory(sp));

            var type = typeof(T);
            var interfaces = type.GetInterfaces().Where(i => i != typeof(IDisposable));
            foreach (var iface in interfaces)
            {
                services.TryAddSingleton(iface, sp => sp.GetRequiredService<T>());
            }

            return services;
        }
    }
}
