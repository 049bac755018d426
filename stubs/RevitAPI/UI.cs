// Stand-in for Revit's RevitAPIUI.dll (Autodesk.Revit.UI) and its application services: Revit is a
// CAD host that can't run here. Dialogs and what the UI is asked to show are printed to standard
// output; external events are queued until the host runs them, as Revit's idle loop does.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public Document OpenDocumentFile(string modelPath) => ModelFile.Open(this, modelPath);
        internal void OnDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    }
}

namespace Autodesk.Revit.UI.Events
{
    /// <summary>Only here because the add-in imports this namespace.</summary>
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private ICollection<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;

    public enum Result { Failed = -1, Succeeded = 0 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Yes = 2, No = 4, Close = 32 }

    public enum TaskDialogResult { None = 0, Yes = 6, No = 7, Close = 8 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class UIControlledApplication
    {
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        public UIDocument OpenAndActivateDocument(string fileName) => ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));
    }

    public class UIDocument
    {
        private class FamilyLoadOptions : IFamilyLoadOptions { }

        public UIDocument(Document document)
        {
            Document = document;
            Selection.SetElementIds(document.StartSelection);
        }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        public void ShowElements(ElementSet elements) =>
            Console.WriteLine("[show] " + string.Join(", ", elements.Select(e => $"{e.UniqueId} '{e.Name}'")));

        public void PostRequestForElementTypePlacement(ElementType elementType) =>
            Console.WriteLine($"[place] {(elementType as FamilySymbol)?.FamilyName} : {elementType.Name}");

        public static IFamilyLoadOptions GetRevitUIFamilyLoadOptions() => new FamilyLoadOptions();
    }

    public class TaskDialog
    {
        private readonly string title;
        public TaskDialog(string title) { this.title = title; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;

        /// <summary>Prints the dialog and answers with its first button.</summary>
        public TaskDialogResult Show()
        {
            Console.WriteLine($"[dialog] {title}: {MainContent}");
            var first = Enum.GetValues(typeof(TaskDialogCommonButtons)).Cast<TaskDialogCommonButtons>()
                .First(b => b != TaskDialogCommonButtons.None && CommonButtons.HasFlag(b));
            return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), first.ToString());
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainContent = mainInstruction }.Show();
    }

    public class ExternalEvent
    {
        [ThreadStatic] private static bool inApiContext;
        private static readonly Queue<ExternalEvent> raised = new();
        private readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (!inApiContext)
                throw new InvalidOperationException("Attempting to create an ExternalEvent outside of a standard API execution.");
            return new ExternalEvent(handler);
        }

        /// <summary>Only queues the event; the host runs it later on its own thread.</summary>
        public void Raise()
        {
            lock (raised) raised.Enqueue(this);
        }

        /// <summary>Stand-in host hook: runs the action in Revit's API context (as OnStartup and commands are).</summary>
        public static T RunInApiContext<T>(Func<T> action)
        {
            inApiContext = true;
            try { return action(); }
            finally { inApiContext = false; }
        }

        /// <summary>Stand-in host hook, Revit's idle loop: runs the raised events; false when none was raised.</summary>
        public static bool RunRaised(UIApplication app)
        {
            ExternalEvent next;
            lock (raised)
            {
                if (raised.Count == 0) return false;
                next = raised.Dequeue();
            }
            try
            {
                RunInApiContext(() => { next.handler.Execute(app); return true; });
            }
            catch (Exception e)
            {
                // Revit catches what a handler throws and goes on.
                Console.WriteLine($"[revit] {next.handler.GetName()} failed: {e.Message}");
            }
            return true;
        }
    }
}
