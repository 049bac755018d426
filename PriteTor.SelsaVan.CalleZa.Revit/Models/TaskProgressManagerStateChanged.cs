/*
 * An event carrying the current task list. Each instance gets a new GUID id and the UTC time of
 * its creation.
 */
using PriteTor.SelsaVan.CalleZa.Revit.Events;
using System;
using System.Collections.Generic;

namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public class TaskProgressManagerStateChanged : IEvent
    {
        public TaskProgressManagerStateChanged(List<TaskProgress> tasks)
        {
            // The given list reference is stored itself, so later changes to that list are visible
            // through this event.
            Tasks = tasks;
        }
        public string Id { get; private set; } = Guid.NewGuid().ToString();
        public DateTime HappenedAtUtc { get; private set; } = DateTime.UtcNow;
        public List<TaskProgress> Tasks { get; private set; }
    }
}
