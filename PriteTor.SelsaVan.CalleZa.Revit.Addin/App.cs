/*
 * Wires the add-in together when Revit starts the application and takes it apart at shutdown.
 * OnStartup registers each model, service and task as a singleton through
 * AddSingletonAllInterfaces, builds the provider, resolves the executor and dispatcher at once and
 * only then publishes the provider. OnShutdown disposes the provider, which disposes the
 * disposable singletons it has created, and clears Services. Between the two calls every resolve
 * goes through this one provider, so each registered class has a single instance for the session.
 */
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Compartments;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Doors;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Levels;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Models.FireSafety.Rooms;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks;
using PriteTor.SelsaVan.CalleZa.Revit.Addin.Tasks.FireSafety;
using PriteTor.SelsaVan.CalleZa.Revit.Events;
using PriteTor.SelsaVan.CalleZa.Revit.Extensions;
using PriteTor.SelsaVan.CalleZa.Revit.Models;
using System;
using System.IO;

namespace PriteTor.SelsaVan.CalleZa.Revit.Addin
{
    /// <summary>
    /// The add-in's entry point, which Revit finds through the .addin manifest. OnStartup composes
    /// every class in one container, kept in <see cref="Services"/> for what Revit creates itself.
    /// </summary>
    public class App : IExternalApplication
    {
        public static IServiceProvider Services { get; private set; }

        public Result OnStartup(UIControlledApplication application)
        {
            // Only Major, Minor and Revision reach the loaded task below; the Build part of the
            // version is not used.
            var version = typeof(App).Assembly.GetName().Version;
            var services = new ServiceCollection();

            services.AddSingletonAllInterfaces<ConstantsProvider>();
            services.AddSingletonAllInterfaces<GlobalSettings>();
            services.AddSingletonAllInterfaces<DocumentInfoStorage>();
            services.AddSingletonAllInterfaces<LightComputerRoomRepository>();
            // A factory is needed because the constructor takes a path. The path is built from
            // IConstantsProvider, so downloads go to a Downloads folder under
            // AppTempDirectoryPath, which is the CalleZa folder in the user's temp path.
            services.AddSingletonAllInterfaces(sp => new RevitFamilyDownloader(
                Path.Combine(sp.GetRequiredService<IConstantsProvider>().AppTempDirectoryPath, "Downloads")));
            services.AddSingletonAllInterfaces<InMemoryEventBus>();
            services.AddSingletonAllInterfaces<TaskProgressManager>();
            services.AddSingletonAllInterfaces<LevelService>();
            services.AddSingletonAllInterfaces<RoomService>();
            services.AddSingletonAllInterfaces<DoorService>();
            services.AddSingletonAllInterfaces<DoorExporter2D>();
            services.AddSingletonAllInterfaces<CompartmentService>();
            services.AddSingletonAllInterfaces<FireSafetySvgBuilder>();
            services.AddSingletonAllInterfaces<FileWriter>();
            services.AddSingletonAllInterfaces<FireSafetyService>();
            services.AddSingletonAllInterfaces<RevitTaskExecutor>();

            // Registered by factory to pass the version numbers as plain ints. It asks for the
            // concrete RevitTaskExecutor, so that class must be resolvable by its own type as well
            // as by its interfaces; the startup resolve below assumes the same.
            services.AddSingletonAllInterfaces(sp => new LightComputerLoadedTask(
                sp.GetRequiredService<RevitTaskExecutor>(), version.Major, version.Minor, version.Revision));
            services.AddSingletonAllInterfaces<LightComputerGetDocumentRoomsTask>();
            services.AddSingletonAllInterfaces<LightComputerPutDocumentRoomsTask>();
            services.AddSingletonAllInterfaces<LightComputerResetDocumentRoomsTask>();
            services.AddSingletonAllInterfaces<LichtComputerHighlightRoomsTask>();
            services.AddSingletonAllInterfaces<LightComputerPlaceLuminairesTask>();
            services.AddSingletonAllInterfaces<DownloadAndPlaceFamilyTask>();
            services.AddSingletonAllInterfaces<DownloadFamiliesBulkTask>();
            services.AddSingletonAllInterfaces<GetLevelDataTask>();
            services.AddSingletonAllInterfaces<GetLevelDataAndGeometriesTask>();
            services.AddSingletonAllInterfaces<GetOrSetPlanVisibleCategoriesTask>();
            services.AddSingletonAllInterfaces<PlaceDevicesTask>();
            services.AddSingletonAllInterfaces<RemoveCompartmentTask>();
            services.AddSingletonAllInterfaces<ResetLevelRoomsAndCompartmentsTask>();
            services.AddSingletonAllInterfaces<RevitTaskDispatcher>();

            // The provider creates singletons on first request, not when it is built. A failing
            // constructor or a missing dependency therefore shows up only at the resolves below or
            // later.
            var provider = services.BuildServiceProvider();
            // Resolved here, in Revit's API context, which ExternalEvent.Create needs.
            provider.GetRequiredService<RevitTaskExecutor>();
            provider.GetRequiredService<RevitTaskDispatcher>();
            // Set last, so if either resolve throws, startup fails and Services stays unset.
            Services = provider;
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            (Services as IDisposable)?.Dispose();
            // Reset so that a read after shutdown gets null rather than a disposed provider.
            Services = null;
            return Result.Succeeded;
        }
    }
}
