using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using PriteTor.SelsaVan.CalleZa.Revit.Addin;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks;
using Xunit;

// App keeps its container in a static, and settings files are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriteTor.SelsaVan.CalleZa.Revit.Tests
{
    /// <summary>
    /// Does what the stand-in host does: starts the add-in as Revit does, opens a sample model and
    /// sends web-app messages through the add-in's dispatcher, running raised external events. What
    /// the stand-in prints is kept for the test.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
        public static readonly ConstantsProvider Constants = new();
        private readonly App app = new();
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter printed = new();
        public readonly UIApplication UiApp;
        public readonly RevitTaskDispatcher Dispatcher;
        public readonly List<string> Posted = new();

        public Host(string model = "sample.json")
        {
            Console.SetOut(printed);
            var application = new Application();
            UiApp = new UIApplication(application);
            ExternalEvent.RunInApiContext(() => app.OnStartup(new UIControlledApplication()));
            Dispatcher = (RevitTaskDispatcher)App.Services.GetService(typeof(RevitTaskDispatcher));
            Dispatcher.PostedToWebApp += Posted.Add;
            UiApp.OpenAndActivateDocument(Path.Combine(Sample, model));
        }

        /// <summary>Each "[tag] ..." printed so far (with its further lines), without the tag.</summary>
        public List<string> Printed(string tag) => Regex.Split(printed.ToString(), @"\r?\n(?=\[\w+\] )")
            .Where(entry => entry.StartsWith($"[{tag}] ")).Select(entry => entry.Substring(tag.Length + 3).TrimEnd()).ToList();

        public Document Doc => UiApp.ActiveUIDocument.Document;

        public static string FamilyUrl(string file) => new Uri(Path.Combine(Sample, "families", file)).AbsoluteUri;

        /// <summary>The whole answer: {"task", "result"} or {"task", "error"}.</summary>
        public JObject Send(string task, object data = null)
        {
            var answer = Dispatcher.HandleMessageAsync(JsonConvert.SerializeObject(new { task, data }));
            while (!answer.IsCompleted && ExternalEvent.RunRaised(UiApp)) { }
            Assert.True(answer.IsCompleted, task + " never answered");
            return JObject.Parse(answer.Result);
        }

        public JToken Result(string task, object data = null) => Send(task, data)["result"];

        public List<T> All<T>() where T : Element => new FilteredElementCollector(Doc).OfClass(typeof(T)).Cast<T>().ToList();

        /// <summary>Writes a settings file for the run and removes it when the returned scope ends.</summary>
        public static IDisposable Setting(string key, string value)
        {
            Directory.CreateDirectory(Constants.AppTempDirectoryPath);
            var path = Path.Combine(Constants.AppTempDirectoryPath, key + Constants.AppSettingFilesExtension);
            File.WriteAllText(path, value);
            return new Cleanup(() => File.Delete(path));
        }

        public static IDisposable NoSetting(string key) => Setting(key, "");

        public void Dispose()
        {
            ExternalEvent.RunInApiContext(() => app.OnShutdown(null));
            Console.SetOut(console);
        }

        private sealed class Cleanup(Action action) : IDisposable
        {
            public void Dispose() => action();
        }
    }
}
