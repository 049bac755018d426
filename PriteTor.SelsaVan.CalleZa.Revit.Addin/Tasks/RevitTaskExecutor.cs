/*
 * Runs work on Revit's API context for callers on any thread. Execute queues a function together
 * with callbacks that complete a Task, then raises an ExternalEvent. When Revit invokes the
 * handler, it drains the queue in FIFO order and finishes each caller's Task with either the
 * function's result or its exception. Several Execute calls made before Revit responds are all
 * served by a single handler run.
 */
using Autodesk.Revit.UI;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks
{
    public class RevitTaskExecutor
    {
        private class ExternalEventHandler : IExternalEventHandler
        {
            private class QueuedTask
            {
                public Func<UIApplication, object> Func { get; set; }
                public Action<object> OnExecuted { get; set; }
                public Action<Exception> OnFailed { get; set; }
            }

            private readonly IGlobalSettings globalSettings;

            /// <summary>
            /// A concurrent queue because Enqueue can run on any thread while Execute drains on
            /// Revit's thread.
            /// </summary>
            private ConcurrentQueue<QueuedTask> queue = new();

            public ExternalEventHandler(IGlobalSettings globalSettings)
            {
                this.globalSettings = globalSettings;
            }

            public void Enqueue(Func<UIApplication, object> func, Action<object> onExecuted, Action<Exception> onFailed)
            {
                queue.Enqueue(new QueuedTask { Func = func, OnExecuted = onExecuted, OnFailed = onFailed });
            }

            public void Execute(UIApplication app)
            {
                // Items enqueued while the drain is running are picked up in the same pass, since
                // the loop only stops when the queue is empty.
                while (queue.Count > 0)
                {
                    if (queue.TryDequeue(out var task))
                    {
                        // If a queued func throws, the exception goes to that caller's task and the
                        // loop goes on with the other queued items.
                        object result;
                        try
                        {
                            result = task.Func.Invoke(app);
                        }
                        catch (Exception e)
                        {
                            task.OnFailed.Invoke(e);
                            continue;
                        }
                        task.OnExecuted.Invoke(result);
                    }
                }
            }

            public string GetName() => GetType().FullName;
        }

        private ExternalEvent externalEvent;

        private ExternalEventHandler externalEventHandler;

        public RevitTaskExecutor(IGlobalSettings globalSettings)
        {
            this.externalEventHandler = new ExternalEventHandler(globalSettings);
            externalEvent = ExternalEvent.Create(externalEventHandler);
        }

        public Task<object> Execute(Func<UIApplication, object> func)
        {
            // Created without options, so code awaiting the task may resume inline inside the
            // handler's drain loop.
            var tcs = new TaskCompletionSource<object>();
            externalEventHandler.Enqueue(func, result => tcs.SetResult(result), e => tcs.SetException(e));
            // Raise only signals Revit; the handler runs later, and the returned task stays
            // incomplete until then.
            externalEvent.Raise();
            return tcs.Task;
        }
    }
}
