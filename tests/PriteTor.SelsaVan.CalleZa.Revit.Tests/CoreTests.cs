/*
 * Checks the add-in's task plumbing: TaskProgressManager's state changes and the events it
 * publishes, the dispatcher's answers for unknown and failing tasks, the executor that runs
 * functions on Revit's API thread, and DocumentInfoStorage reads and writes. Progress builds a
 * small container with an in-memory event bus and a Recorder, so a test can count the published
 * task lists; the other tests start the whole add-in through Host.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.DependencyInjection;
using PriteTor.SelsaVan.CalleZa.Revit.Addin;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks;
using PriteTor.SelsaVan.CalleZa.Revit.Events;
using PriteTor.SelsaVan.CalleZa.Revit.Extensions;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using Xunit;

namespace PriteTor.SelsaVan.CalleZa.Revit.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Seen keeps each published task list in arrival order; the tests count the entries and
        /// read the last one for the state of every task.
        /// </summary>
        private class Recorder : IEventHandler<TaskProgressManagerStateChanged>
        {
            public readonly List<List<TaskProgress>> Seen = new();
            public Task HandleAsync(TaskProgressManagerStateChanged @event)
            {
                Seen.Add(@event.Tasks);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Addressed by its class name, "FailingTask", in the dispatcher test; ExecuteAsync throws
        /// at call time, before any Task is returned.
        /// </summary>
        private class FailingTask : IRevitTask
        {
            public Type InputType => typeof(object);
            public Type OutputType => typeof(object);
            public Task<object> ExecuteAsync(object data) => throw new InvalidOperationException("broken");
        }

        private static ServiceProvider Progress(Recorder recorder, params IRevitTask[] tasks)
        {
            var services = new ServiceCollection();
            // GetRequiredService<ITaskProgressManager> in the tests relies on this registering
            // TaskProgressManager under its interfaces.
            services.AddSingletonAllInterfaces<InMemoryEventBus>();
            services.AddSingletonAllInterfaces<TaskProgressManager>();
            // Registered as an instance, so the test reads the very object that receives the
            // events.
            services.AddSingleton<IEventHandler<TaskProgressManagerStateChanged>>(recorder);
            // The static type of task is IRevitTask, so each one is registered under IRevitTask
            // rather than under its own class.
            foreach (var task in tasks) services.AddSingleton(task);
            services.AddSingleton<RevitTaskDispatcher>();
            return services.BuildServiceProvider();
        }

        [Fact]
        public void TaskProgressGoesIdleInProgressFinishedAndPublishesEachChange()
        {
            var recorder = new Recorder();
            var manager = Progress(recorder).GetRequiredService<ITaskProgressManager>();

            var task = manager.CreateTask("Job", true);
            Assert.Equal(TaskProgressStatus.Idle, task.Status);
            Assert.Equal(TaskProgressStatus.InProgress, manager.StartTask(task.Id).Status);
            // Starting a task that is already running throws; so does canceling a finished one,
            // below.
            Assert.Throws<Exception>(() => manager.StartTask(task.Id));
            Assert.Equal(50, manager.UpdateTaskProgress(task.Id, 50).Progress);
            Assert.Equal(TaskProgressStatus.Finished, manager.CompleteTask(task.Id).Status);
            Assert.Throws<Exception>(() => manager.CancelTask(task.Id));

            var other = manager.CreateTask("Other", false);
            // Completing a task that was never started throws.
            Assert.Throws<Exception>(() => manager.CompleteTask(other.Id));
            manager.StartTask(other.Id);
            Assert.Equal(TaskProgressStatus.Canceled, manager.CancelTask(other.Id).Status);

            // Seven events: create, start, update and complete for Job, then create, start and
            // cancel for Other; the three calls that threw published nothing.
            Assert.Equal(7, recorder.Seen.Count);
            // Each event carries every task, so the last one lists Job as Finished and Other as
            // Canceled.
            Assert.Equal(new[] { TaskProgressStatus.Finished, TaskProgressStatus.Canceled }, recorder.Seen.Last().Select(t => t.Status).ToArray());
        }

        [Fact]
        public void StartComposesTheAddinAndAnswersItsVersionWithProgressMessages()
        {
            using var host = new Host();
            var result = host.Result("LightComputerLoadedTask");

            var version = typeof(App).Assembly.GetName().Version;
            // The reported cad version parts are expected to equal the version of App's assembly.
            Assert.Equal(version.Major, (int)result["cadVersionMajor"]);
            Assert.Equal(version.Minor, (int)result["cadVersionMinor"]);
            Assert.Equal(version.Revision, (int)result["cadVersionRevision"]);
            Assert.Equal(3, host.Posted.Count);
            Assert.Contains("\"Status\":2", host.Posted.Last());
            // Pins how many IRevitTask services App composes; adding or removing a task means
            // changing this count.
            Assert.Equal(14, ((IServiceProvider)App.Services).GetServices<IRevitTask>().Count());
        }

        [Fact]
        public async Task DispatcherAnswersUnknownTasksAndCancelsFailingOnes()
        {
            var recorder = new Recorder();
            var dispatcher = Progress(recorder, new FailingTask()).GetRequiredService<RevitTaskDispatcher>();

            Assert.Contains("Unknown task: Nope", await dispatcher.HandleMessageAsync("{\"task\": \"Nope\"}"));
            // A task name that matches nothing creates no progress entry.
            Assert.Empty(recorder.Seen);

            Assert.Contains("broken", await dispatcher.HandleMessageAsync("{\"task\": \"FailingTask\"}"));
            // The failing task's single progress entry ends Canceled, and the thrown message comes
            // back in the answer.
            Assert.Equal(TaskProgressStatus.Canceled, recorder.Seen.Last().Single().Status);

            // A function that throws on Revit's API thread fails its own caller only.
            using var host = new Host();
            var executor = (RevitTaskExecutor)App.Services.GetService(typeof(RevitTaskExecutor));
            var failing = executor.Execute(_ => throw new InvalidOperationException("thrown"));
            var next = executor.Execute(_ => 1);
            // Both functions are queued before Send; failing must have run by the time Send
            // returns, or its Exception would still be null.
            Assert.NotNull(host.Send("DownloadFamiliesBulkTask", new { Urls = (string[])null })["error"]);
            // Task.Exception is an AggregateException, so the thrown message is on its
            // InnerException.
            Assert.Equal(("thrown", 1), (failing.Exception.InnerException.Message, (int)await next));
            Assert.Contains("\"Status\":3", host.Posted.Last());
        }

        [Fact]
        public void DocumentInfoStorageRoundTripsAndAnswersTheDefault()
        {
            using var host = new Host("link.json");
            var storage = new DocumentInfoStorage(Host.Constants);
            // Read gives the supplied default, here 7, when nothing is stored under the key.
            Assert.Equal(7, storage.Read(host.Doc, "key", 7));

            // Write changes the document, which Revit allows only inside a started transaction.
            using (var transaction = new Transaction(host.Doc))
            {
                transaction.Start("write");
                storage.Write(host.Doc, "key", new Dictionary<string, int> { ["a"] = 1 });
                transaction.Commit();
            }

            Assert.Equal(1, storage.Read(host.Doc, "key", new Dictionary<string, int>())["a"]);
            // A different key still answers its default after another key has been written.
            Assert.Equal("none", storage.Read(host.Doc, "other", "none"));
        }
    }
}
