// Stand-in for Revit, the host that loads the add-in, and for the web app that sends it tasks:
// Revit is a CAD host that can't run here. It starts the add-in as Revit does, opens a model file,
// hands each task message (one JSON object a line) to the add-in's dispatcher, runs the raised
// external events as Revit's idle loop does, and prints what comes back and what changed.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using PriteTor.SelsaVan.CalleZa.Revit.Addin;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: RevitHost.exe <model.json> [requests.jsonl]");
            return 2;
        }

        var application = new Application();
        var uiApplication = new UIApplication(application);
        var controlledApplication = new UIControlledApplication();
        var addin = new App();
        if (ExternalEvent.RunInApiContext(() => addin.OnStartup(controlledApplication)) != Result.Succeeded)
            return 1;

        application.DocumentChanged += PrintChanges;
        var dispatcher = (RevitTaskDispatcher)App.Services.GetService(typeof(RevitTaskDispatcher));
        dispatcher.PostedToWebApp += message => Console.WriteLine("[web app] " + message);
        uiApplication.OpenAndActivateDocument(args[0]);

        using (var requests = args.Length > 1 ? File.OpenText(args[1]) : Console.In)
        {
            string line;
            while ((line = requests.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                Console.WriteLine("[request] " + line);
                var answer = dispatcher.HandleMessageAsync(line);
                while (!answer.IsCompleted && ExternalEvent.RunRaised(uiApplication)) { }
                Console.WriteLine("[answer] " + (answer.IsCompleted ? answer.Result : "none"));
            }
        }

        ExternalEvent.RunInApiContext(() => addin.OnShutdown(controlledApplication));
        return 0;
    }

    private static void PrintChanges(object sender, DocumentChangedEventArgs e)
    {
        var document = e.GetDocument();
        foreach (var id in e.GetAddedElementIds()) Console.WriteLine("[model] + " + Describe(document.GetElement(id)));
        foreach (var id in e.GetModifiedElementIds()) Console.WriteLine("[model] ~ " + Describe(document.GetElement(id)));
        foreach (var id in e.GetDeletedElementIds()) Console.WriteLine($"[model] - {id}");
    }

    private static string Describe(Element element)
    {
        var text = $"{element.Id} {element.GetType().Name} '{element.Name}'";
        if (element is FamilyInstance instance)
            text += $" of {instance.Symbol.FamilyName} : {instance.Symbol.Name}, facing {instance.FacingOrientation}";
        if (element.Location is LocationPoint location)
            text += $" at {location.Point}, rotation {location.Rotation * 180 / Math.PI:0.##} deg";
        if (element.Parameters.Count > 0)
            text += " {" + string.Join(", ", element.Parameters.Select(p => $"{p.Definition.Name}={p.AsValueString()}")) + "}";
        return text;
    }
}
