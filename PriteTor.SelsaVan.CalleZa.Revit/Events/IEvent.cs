/*
 * Contract for events: each carries an identifier and a UTC timestamp.
 */
using System;

namespace PriteTor.SelsaVan.CalleZa.Revit.Events
{
    public interface IEvent
    {
        string Id { get; }
        DateTime HappenedAtUtc { get; }
    }
}
