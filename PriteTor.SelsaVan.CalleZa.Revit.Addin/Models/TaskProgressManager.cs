/*
 * Keeps task progress records in memory, keyed by a generated id, and publishes the full list of
 * records on the event bus after every change. A task moves from Idle through CreateTask, to
 * InProgress through StartTask, takes any number of UpdateTaskProgress calls, and ends as Finished
 * through CompleteTask or Canceled through CancelTask. Each step stores a new TaskProgress object
 * in place of the stored one instead of altering it, and returns it. A call made in the wrong
 * state throws, and records are never removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriteTor.SelsaVan.CalleZa.Revit.Events;
using PriteTor.SelsaVan.CalleZa.Revit.Models;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Models
{
    /// <summary>
    /// Keeps a global state for the progress of ongoing tasks.
    /// </summary>
    internal class TaskProgressManager : ITaskProgressManager
    {
        private readonly IEventBus eventBus;

        /// <summary>
        /// Finished and canceled tasks stay here, so they appear in every published list.
        /// </summary>
        private Dictionary<string, TaskProgress> taskProgressesById = new();


        public TaskProgressManager(IEventBus eventBus)
        {
            this.eventBus = eventBus;
        }

        public TaskProgress CancelTask(string id)
        {
            // The dictionary indexer throws KeyNotFoundException for an unknown id.
            var existing = taskProgressesById[id];
            // Only a running task can be canceled; idle, finished or already canceled tasks throw.
            if (existing.Status != TaskProgressStatus.InProgress)
                throw new Exception("Task is not started.");

            // Keeps the last progress value and changes only the status.
            var new_ = new TaskProgress()
            {
                Id = existing.Id,
                Name = existing.Name,
                IsProgressTracked = existing.IsProgressTracked,
                Progress = existing.Progress,
                Status = TaskProgressStatus.Canceled,
            };


            taskProgressesById[id] = new_;
            // ToList copies the values, so subscribers get a list that later changes to the
            // dictionary do not alter.
            eventBus.Publish(new TaskProgressManagerStateChanged(taskProgressesById.Values.ToList()));
            return new_;
        }

        public TaskProgress CompleteTask(string id)
        {
            var existing = taskProgressesById[id];
            // Same rule as cancelling: completing requires InProgress, so completing twice throws.
            if (existing.Status != TaskProgressStatus.InProgress)
                throw new Exception("Task is not started.");

            var new_ = new TaskProgress()
            {
                Id = existing.Id,
                Name = existing.Name,
                IsProgressTracked = existing.IsProgressTracked,
                Progress = existing.Progress,
                Status = TaskProgressStatus.Finished,
            };


            taskProgressesById[id] = new_;
            eventBus.Publish(new TaskProgressManagerStateChanged(taskProgressesById.Values.ToList()));
            return new_;

        }

        public TaskProgress CreateTask(string name, bool isProgressTracked)
        {
            var new_ = new TaskProgress()
            {
                Id = Guid.NewGuid().ToString(),
                Status = TaskProgressStatus.Idle,
                IsProgressTracked = isProgressTracked,
                Name = name,
                Progress = 0
            };

            taskProgressesById.Add(new_.Id, new_);
            eventBus.Publish(new TaskProgressManagerStateChanged(taskProgressesById.Values.ToList()));
            return new_;
        }

        public TaskProgress StartTask(string id)
        {
            var existing = taskProgressesById[id];
            // Starting is allowed only once, from Idle; a second StartTask throws.
            if (existing.Status != TaskProgressStatus.Idle)
                throw new Exception("Task is not idle.");

            var new_ = new TaskProgress()
            {
                Id = existing.Id,
                Name = existing.Name,
                IsProgressTracked = existing.IsProgressTracked,
                Progress = existing.Progress,
                Status = TaskProgressStatus.InProgress,
            };


            taskProgressesById[id] = new_;
            eventBus.Publish(new TaskProgressManagerStateChanged(taskProgressesById.Values.ToList()));
            return new_;

        }

        public TaskProgress UpdateTaskProgress(string id, double progressPercentage)
        {
            var existing = taskProgressesById[id];
            if (existing.Status != TaskProgressStatus.InProgress)
                throw new Exception("Task is not started.");

            var new_ = new TaskProgress()
            {
                Id = existing.Id,
                Name = existing.Name,
                IsProgressTracked = existing.IsProgressTracked,
                Progress = progressPercentage,
                Status = existing.Status,
            };


            taskProgressesById[id] = new_;
            eventBus.Publish(new TaskProgressManagerStateChanged(taskProgressesById.Values.ToList()));
            return new_;
        }
    }
}
