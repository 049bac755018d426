/*
 * Holds one task's id, name, status, progress value and whether progress is tracked.
 */
using System;

namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public class TaskProgress
    {
        public string Id { get; set; }
        public TaskProgressStatus Status { get; set; }
        public string Name { get; set; }
        public bool IsProgressTracked { get; set; }
        public double Progress { get; set; }
    }

    /// <summary>
    /// A task's lifecycle stage: idle, in progress, finished or canceled.
    /// </summary>
    public enum TaskProgressStatus
    {
        Idle,
        InProgress,
        Finished,
        Canceled
    }


}
