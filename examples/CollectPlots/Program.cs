/*
 * Runs a plug-in creator through a host's lifecycle from the console. Main checks the arguments,
 * and Run builds a service provider around one in-memory map, navigator and plot-saved notifier,
 * then creates and enables the plug-in, prints its settings panel, applies SETTING=VALUE arguments
 * and saves. It then loads the map CSV, gives the map to every registered map-data consumer, and
 * attaches the single collection attachment. For each plot it moves the navigator, calls the
 * pre-plot hook and raises plot-saved. Last come a fixed key sequence and teardown in reverse
 * order. Host calls go through Report, so a throwing step is printed and the run goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Melbevo.Attachments.Properties;
using JuniperSystems.Mvvm;
using JuniperSystems.Mvvm.Notification;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Melbevo.Attachments.Example
{
    /// <summary>
    /// Example: does the host's part for the Zebra printer plug-in with the host stand-in: creates
    /// it, shows and applies its settings, hands it a map and runs one collection and its shortcuts.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 0 even when steps failed, because Report swallows their exceptions. Only
        /// exceptions outside Report end the run early.
        /// </summary>
        public static int Main(string[] args)
        {
            // Both CONFIG_ROOT and MAP_CSV are required. Fewer arguments give exit code 2 before
            // anything is created.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: CollectPlots.exe CONFIG_ROOT MAP_CSV [SETTING=VALUE ...]");
                return 2;
            }

            using (var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true)))
            {
                // Main is synchronous, so it blocks on Run. GetAwaiter().GetResult() rethrows the
                // original exception rather than an AggregateException.
                Run(args, loggerFactory).GetAwaiter().GetResult();
            }

            return 0;
        }

        private static async Task Run(string[] args, ILoggerFactory loggerFactory)
        {
            ToastNotificationPost.Posted += message => Console.WriteLine("Toast: " + message);
            UserNotificationPost.Posted += (title, message) => Console.WriteLine("Notification: " + title + ": " + message);

            var map = new InMemoryMap();
            var navigator = new Navigator();
            var notifier = new PlotDataPersistenceNotifier();
            // The map is registered both as IMapStorageAccess and as IIdentifierContext. The
            // plug-in's lookups therefore read the same instance that LoadMap fills. The notifier
            // is registered as an instance for the same reason: SavePlot below raises the event
            // the plug-in subscribes to.
            var services = new ServiceCollection()
                .AddSingleton(loggerFactory)
                .AddSingleton<IAsyncDispatcher>(new AsyncDispatcher())
                .AddSingleton<IPlotDataPersistenceNotifier>(notifier)
                .AddSingleton<INavigator>(navigator)
                .AddSingleton<IMapStorageAccess>(map)
                .AddSingleton<IIdentifierContext>(map)
                .BuildServiceProvider();
            // PluginRoot is the folder holding the plug-in's assembly. ConfigurationRoot is the
            // first argument made absolute against the current directory.
            var configuration = new PluginConfiguration
            {
                PluginRoot = Path.GetDirectoryName(typeof(ZebraPrinterAttachmentCreator).Assembly.Location),
                ConfigurationRoot = Path.GetFullPath(args[0]),
                FileSystem = new FileSystem(),
            };

            var creator = new ZebraPrinterAttachmentCreator();
            var registrar = new PluginServiceRegistrar();
            var plugin = await creator.CreatePlugin(configuration, services);
            creator.RegisterServices(registrar);
            // Throws InvalidCastException outside Report if the plug-in is not a Device.
            var device = (Device)plugin;
            device.WarningOccurred += (sender, e) => Console.WriteLine("Warning: " + e.Message);
            device.ErrorOccurred += (sender, e) => Console.WriteLine("Error: " + e.Message + " (" + e.Exception.Message + ")");
            // Enable's bool prints as True or False; the run continues either way.
            await Report("Enable", plugin.Enable);

            // Single throws unless exactly one setting panel was registered.
            var panel = registrar.GetServices<ISettingPanelProvider>().Single();
            ShowPanel(panel);
            // Splitting with a count of 2 keeps later '=' signs in the value. "A=b=c" gives name
            // "A" and value "b=c", and a bare "A" gives an empty value.
            foreach (var setting in args.Skip(2).Select(a => a.Split(new[] { '=' }, 2)))
            {
                // Passing true asks for validation, so a refused value is reported rather than
                // set. A throw from SetSetting, such as a failed conversion, happens inside the
                // call Report awaits and is printed as failed.
                await Report("Set " + setting[0], () => Task.FromResult(
                    panel.SettingsProvider.SetSetting(setting[0], setting.Length > 1 ? setting[1] : string.Empty, true)
                        ? "set to " + setting.Last() : "refused: " + setting.Last()));
            }

            await Report("Save settings", panel.SettingsProvider.SaveSettings);

            var plots = LoadMap(args[1], map, out var identifiers);
            foreach (var consumer in registrar.GetServices<IMapDataConsumer>())
            {
                // Every consumer gets the same map as extractor. It also gets a project context
                // named after the CSV file without its extension, so "trial.csv" gives "trial",
                // with SubMapContext left null.
                consumer.Extractor = map;
                consumer.MapContext = new MapProjectContext { Name = Path.GetFileNameWithoutExtension(args[1]) };
            }

            // Cast throws if the ICollectionAware service is not an IPlotCollectorAttachment, and
            // Single requires exactly one.
            var collecting = registrar.GetServices<ICollectionAware>().Cast<IPlotCollectorAttachment>().Single();
            collecting.Identifiers = identifiers;
            await Report("Attach to collector", () => collecting.AttachToCollector(null));
            await Report("Setup for collect", collecting.SetupForCollect);
            foreach (var plot in plots)
            {
                // The navigator is moved before the hook, so the plug-in reading INavigator sees
                // the plot being arrived at.
                navigator.CurrentObserverPlot = new PlotPosition(plot.Range, plot.Row);
                await Report("Arrive at range " + plot.Range + ", row " + plot.Row, () => collecting.PrePlotHook(0, 0, 0));
                // The awaited task completes once all work handed to HandleAsync has finished. A
                // failure in that work surfaces here through Task.WhenAll and is reported as
                // failed.
                await Report("Save range " + plot.Range + ", row " + plot.Row, () => notifier.SavePlot(plot));
            }

            var keyHandler = registrar.GetServices<IKeyHandler>().Single();
            foreach (var key in new[] { Key.F1, Key.F2, Key.F4, Key.F1, Key.F4, Key.F3 })
            {
                await Report("Key " + key, () =>
                {
                    // HandleKeyPress is void, so only exceptions it throws synchronously reach
                    // Report.
                    keyHandler.HandleKeyPress(key, ModifierKeys.None);
                    return Task.CompletedTask;
                });
            }

            await Report("Detach from collector", () => collecting.DetachFromCollector(null));
            await Report("Disable", plugin.Disable);
            await Report("Destroy", creator.DestroyPlugin);
        }

        private static void ShowPanel(ISettingPanelProvider panel)
        {
            Console.WriteLine("Setting panel: " + panel.DisplayName + ", image " + panel.ImagePath);
            foreach (var setting in panel.SettingsProvider.Settings)
            {
                var values = setting.ValueMetadata.PickList?.PickListValues;
                var range = setting.ValueMetadata.Validator as NumericPropertyValueValidator;
                Console.WriteLine("  " + setting.Grouping.GroupDisplayName + " / " + setting.Metadata.DisplayName + " (" + setting.Name + ") = " + setting.Value
                    + (values != null ? "; choices: " + string.Join(", ", values) : string.Empty)
                    + (range != null ? "; from " + range.Minimum + " to " + range.Maximum : string.Empty));
            }

            foreach (var info in panel.InfoProvider.Info)
            {
                // Each info value must be a non-null string; anything else throws, and ShowPanel
                // runs outside Report. Trailing whitespace is trimmed, and each "\n" starts a new
                // line indented four spaces, so "a\nb\n" prints "a", then "    b".
                Console.WriteLine("  " + info.Grouping.CategoryDisplayName + " / " + info.Metadata.DisplayName + ":" + Environment.NewLine + "    "
                    + ((string)info.Value).TrimEnd().Replace("\n", Environment.NewLine + "    "));
            }

            // Throws if the panel does not implement ISettingsContentProvider. A null content
            // prints as empty.
            Console.WriteLine("  Help content: " + ((ISettingsContentProvider)panel).GetContent(Resources.Help));
        }

        /// <summary>
        /// Reads a map file: a header "Range,Row,Id1,Id2,Id3,..." whose further columns are the
        /// plots' named identifier and trait values.
        /// </summary>
        private static List<DataPosition> LoadMap(string path, InMemoryMap map, out IdentifierConfiguration identifiers)
        {
            // Blank lines are dropped. Cells are split on every comma with no quoting, so a value
            // containing a comma shifts later columns. An empty file makes lines[0] throw.
            var lines = File.ReadAllLines(path).Where(line => line.Trim().Length > 0).Select(line => line.Split(',')).ToList();
            var header = lines[0];
            // The header needs at least five columns, or this indexing throws.
            identifiers = new IdentifierConfiguration { Id1DisplayName = header[2], Id2DisplayName = header[3], Id3DisplayName = header[4] };
            var plots = new List<DataPosition>();
            foreach (var cells in lines.Skip(1))
            {
                var plot = new DataPosition { Range = int.Parse(cells[0]), Row = int.Parse(cells[1]), Id1 = cells[2], Id2 = cells[3], Id3 = cells[4] };
                // Columns from index 5 on become named values. Take the header
                // "Range,Row,Plot,Entry,Rep,Weight,Moisture" (7 columns): Range(5, 2) gives
                // indices 5 and 6, that is "Weight" and "Moisture". A row of six cells gets "" for
                // Moisture, and cells past the header are ignored. Duplicate header names make
                // ToDictionary throw. A repeated range and row replaces the map entry, but both
                // rows stay in plots and are visited.
                map.AddPlot(plot, Enumerable.Range(5, header.Length - 5).ToDictionary(i => header[i], i => i < cells.Length ? cells[i] : string.Empty));
                plots.Add(plot);
            }

            return plots;
        }

        /// <summary>
        /// Runs one host call and says how it ended; a call that throws is reported and the run
        /// goes on.
        /// </summary>
        private static async Task Report<T>(string step, Func<Task<T>> call)
        {
            try
            {
                // The result is concatenated, so a null result prints as "step: ".
                Console.WriteLine(step + ": " + await call());
            }
            catch (Exception e)
            {
                // Only the exception's type name and message are printed, not its inner exception
                // or stack.
                Console.WriteLine(step + " failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static Task Report(string step, Func<Task> call)
        {
            // Wraps a call with no result so that success prints "step: done".
            return Report(step, async () =>
            {
                await call();
                return "done";
            });
        }
    }
}
