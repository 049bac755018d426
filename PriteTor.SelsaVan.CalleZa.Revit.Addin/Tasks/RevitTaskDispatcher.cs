using PriteTor.SelsaVan.CalleZa.Revit.Events;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    /// <summary>
    /// Hands each web-app message, {"task": "&lt;IRevitTask class name&gt;", "data": {...}}, to that
    /// task and answers its result as JSON. Every run is tracked in the task progress manager, and
    /// every progress change is passed on to the web app through <see cref="PostedToWebApp"/>.
    /// </summary>
    public class RevitTaskDispatcher : IEventHandler<TaskProgressManagerStateChanged>
    {
        private readonly IEnumerable<IRevitTask> tasks;
        private readonly ITaskProgressManager taskProgressManager;

        public RevitTaskDispatcher(IEnumerable<IRevitTask> tasks, ITaskProgressManager taskProgressManager)
        {
            this.tasks = tasks;
            this.taskProgressManager = taskProgressManager;
        }

        /// <summary>
        /// Raised with each JSON message for the web app; the window that hosts the web app listens.
        /// </summary>
        public event Action<string> PostedToWebApp;

        public async Task<string> HandleMessageAsync(string message)
        {
            string name = null;
            TaskProgress progress = null;
            try
            {
                var request = JObject.Parse(message);
                name = (string)request["task"];
                var task = tasks.FirstOrDefault(t => t.GetType().Name == name)
                    ?? throw new ArgumentException($"Unknown task: {name}");
                var data = (request["data"] ?? new JObject()).ToObject(task.InputType);

                progress = taskProgressManager.CreateTask(name, false);
                taskProgressManager.StartTask(progress.Id);
                var result = await task.ExecuteAsync(data);
                taskProgressManager.CompleteTask(progress.Id);
                return JsonConvert.SerializeObject(new { task = name, result });
            }
            catch (Exception e)
            {
                if (progress != null)
                    taskProgressManager.CancelTask(progress.Id);
                return JsonConvert.SerializeObject(new { task = name, error = e.Message });
            }
        }

        public Task HandleAsync(TaskProgressManagerStateChanged @event)
        {
            PostedToWebApp?.Invoke(JsonConvert.SerializeObject(new { taskProgress = @event.Tasks }));
            return Task.CompletedTask;
        }
    }
}
