/*
 * Drives the plug-in the way its host does, through the creator, the service registrar and the
 * settings panel, and checks registration, panel content, settings persistence, sample-label
 * copying, printing on save and on plot arrival, label field filling and function-key shortcuts.
 * Each test builds a Host, which creates fresh plug-in and configuration folders unless it is
 * given some, fills an in-memory map with two plots, wires the services the plug-in takes, then
 * creates and registers the plug-in while collecting warnings and notification titles. Host.Start
 * subscribes to a static notification event and Dispose unsubscribes, so each Host is used in a
 * using block. Printing tests call Collect first: it chooses the queue and template, hands over
 * the map and identifiers, then attaches and prepares for collection.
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
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static SELVEREN.Printing.Tests.LibraryTests;

namespace ELBELIA.Melbevo.Attachments.Tests
{
    /// <summary>
    /// The plug-in's jobs, from ZebraPrinterAttachmentCreator as the host calls it, with the host
    /// stand-in and the CUPS queues the README's test command adds.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// Relative path of the settings file, used under both the configuration root and the
        /// plug-in root; the tests read and write the file at exactly this path.
        /// </summary>
        private const string SettingsFile = "Settings/zebraPrinterAttachementSettings.cfg";

        /// <summary>
        /// The two plots differ in their map values: Plot1 has "yes" under Print and a full set of
        /// weights, while Plot2 has an empty Print value, so one save prints and the other does
        /// not.
        /// </summary>
        private static readonly DataPosition Plot1 = new DataPosition { Range = 1, Row = 1, Id1 = "101", Id2 = "Alpha", Id3 = "1" };
        private static readonly DataPosition Plot2 = new DataPosition { Range = 1, Row = 2, Id1 = "102", Id2 = "Bravo", Id3 = "2" };

        /// <summary>A plug-in folder with the shipped sample labels, and an empty configuration folder.</summary>
        private static (string PluginRoot, string ConfigurationRoot) Folders()
        {
            // The sample label is copied from the test output folder, so Labels/Sample.prn must be
            // deployed beside the test assembly.
            var pluginRoot = TempFolder();
            Directory.CreateDirectory(Path.Combine(pluginRoot, "Labels"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Labels", "Sample.prn"), Path.Combine(pluginRoot, "Labels", "Sample.prn"));
            return (pluginRoot, TempFolder());
        }

        private static void WriteSettings(string path, ZebraPrinterSettings settings)
        {
            // Creating the parent folder first lets the helper write to a root that has no
            // Settings folder yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            ZebraPrinterSettings.Manager.Serialize(path, settings);
        }

        [Fact]
        public async Task PluginIsCreatedRegisteredAndDestroyed()
        {
            using (var host = await Host.Start())
            {
                // One attachment object must fill every registered role: diagnostics, map data
                // consumer, collection awareness, key handling and the settings panel's provider.
                Assert.Same(host.Attachment, host.Registrar.GetServices<IDiagnosticsProvider>().Single());
                Assert.Same(host.Attachment, host.Registrar.GetServices<IMapDataConsumer>().Single());
                Assert.Same(host.Attachment, host.Registrar.GetServices<ICollectionAware>().Single());
                Assert.Same(host.Attachment, host.Registrar.GetServices<IKeyHandler>().Single());
                Assert.Same(host.Attachment, host.Panel.SettingsProvider);
                Assert.True(await host.Attachment.Enable());

                await host.Creator.DestroyPlugin();

                // After DestroyPlugin the old attachment is disabled, and CreatePlugin with the
                // same inputs builds a new instance rather than handing back the old one.
                Assert.False(host.Attachment.IsEnabled);
                Assert.NotSame(host.Attachment, await host.Creator.CreatePlugin(host.Configuration, host.Services));
            }
        }

        [Fact]
        public async Task SettingPanelShowsSettingsHelpAndContent()
        {
            using (var host = await Host.Start())
            {
                var settings = host.Panel.SettingsProvider.Settings.ToDictionary(s => s.Name);

                // The five settings appear in this order; the printer list includes the installed
                // "Zebra_ZD420" queue, and the templates are the one sample label copied from the
                // plug-in folder.
                Assert.Equal(new[] { "PrinterName", "CopiesPerPlot", "LabelTemplate", "PrintFromDataIdName", "PrePlotPrint" }, settings.Keys);
                Assert.Contains("Zebra_ZD420", settings["PrinterName"].ValueMetadata.PickList.PickListValues);
                Assert.Equal(new[] { "Sample" }, settings["LabelTemplate"].ValueMetadata.PickList.PickListValues);
                // The copy count is bounded: 21 and 0 are refused, whether given as a string or an
                // int, while "20" is accepted and reaches the attachment as the number 20.
                Assert.False(host.Panel.SettingsProvider.SetSetting("CopiesPerPlot", "21", true));
                Assert.False(host.Panel.SettingsProvider.SetSetting("CopiesPerPlot", 0, true));
                Assert.True(host.Panel.SettingsProvider.SetSetting("CopiesPerPlot", "20", true));
                Assert.Equal(20, host.Attachment.CopiesPerPlot);
                Assert.Equal(Resources.Label, settings["CopiesPerPlot"].Grouping.GroupDisplayName);

                // Help comes as four non-blank texts; the syntax help mentions the TR_ field
                // prefix and the key help mentions the F4 shortcut.
                var help = host.Panel.InfoProvider.Info.ToDictionary(i => i.Name, i => (string)i.Value);
                Assert.Equal(new[] { "HelpPrinterText", "HelpLabelText", "HelpLabelSyntax", "HelpKeys" }, help.Keys);
                Assert.All(help.Values, text => Assert.False(string.IsNullOrWhiteSpace(text)));
                Assert.Contains("TR_", help["HelpLabelSyntax"]);
                Assert.Contains("F4", help["HelpKeys"]);

                Assert.Equal("Zebra", host.Panel.DisplayName);
                // The panel image lies in the test base directory, which is also the only resource
                // root Start supplies.
                Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZebraPrinterAttachment.png"), host.Panel.ImagePath);
                Assert.Equal(AppIcon.Help, ((ISettingsContentProvider)host.Panel).GetContent(Resources.Help));
            }
        }

        [Fact]
        public async Task SettingsAreSavedWhileEnabledAndKeptAsideWhileDisabled()
        {
            var (pluginRoot, configurationRoot) = Folders();
            using (var host = await Host.Start(pluginRoot, configurationRoot))
            {
                // While enabled, a save writes the main settings file; after Disable, a save
                // writes a ".sdw" file next to it instead, so the main file keeps 3 and the .sdw
                // file holds 4.
                await host.Attachment.Enable();
                host.Attachment.SetSetting("CopiesPerPlot", 3, true);
                await host.Attachment.SaveSettings();
                await host.Attachment.Disable();
                host.Attachment.SetSetting("CopiesPerPlot", 4, true);
                await host.Attachment.SaveSettings();
            }

            var settingsPath = Path.Combine(configurationRoot, SettingsFile);
            Assert.Equal(3, ZebraPrinterSettings.Manager.Deserialize(settingsPath).CopiesPerPlot);
            Assert.Equal(4, ZebraPrinterSettings.Manager.Deserialize(settingsPath + ".sdw").CopiesPerPlot);
            using (var host = await Host.Start(pluginRoot, configurationRoot))
            {
                // A restart while a .sdw file exists loads its value 4; once enabled, setting 5
                // and saving makes 5 what the third start reads back.
                Assert.Equal(4, host.Attachment.CopiesPerPlot);
                await host.Attachment.Enable();
                host.Attachment.SetSetting("CopiesPerPlot", 5, true);
                await host.Attachment.SaveSettings();
            }

            using (var host = await Host.Start(pluginRoot, configurationRoot))
            {
                Assert.Equal(5, host.Attachment.CopiesPerPlot);
            }
        }

        [Fact]
        public async Task MissingSettingsAreRecreatedAndPluginDefaultIsCopiedIn()
        {
            var (pluginRoot, configurationRoot) = Folders();
            using (var host = await Host.Start(pluginRoot, configurationRoot))
            {
                // With no settings file in either root the plug-in starts from Defaults, and it
                // also writes those defaults as the plug-in default file read below.
                Assert.Equal(ZebraPrinterSettings.Defaults, new ZebraPrinterSettings(host.Attachment));
            }

            var pluginDefault = Path.Combine(pluginRoot, SettingsFile);
            Assert.Equal(ZebraPrinterSettings.Defaults, ZebraPrinterSettings.Manager.Deserialize(pluginDefault));

            // A plug-in default file is copied into a configuration root that lacks settings: a
            // fresh folder starts with 5 copies and the "Sample" template and gains its own
            // settings file.
            WriteSettings(pluginDefault, new ZebraPrinterSettings { PrinterName = "Zebra_ZD420", CopiesPerPlot = 5, LabelTemplate = "Sample" });
            var otherConfiguration = TempFolder();
            using (var host = await Host.Start(pluginRoot, otherConfiguration))
            {
                Assert.Equal(5, host.Attachment.CopiesPerPlot);
                Assert.Equal("Sample", host.Attachment.LabelTemplate);
                Assert.True(File.Exists(Path.Combine(otherConfiguration, SettingsFile)));
            }
        }

        [Fact]
        public async Task UnreadableSettingsAreNotifiedAndDefaultsUsed()
        {
            var (pluginRoot, configurationRoot) = Folders();
            Directory.CreateDirectory(Path.Combine(configurationRoot, "Settings"));
            // Text that is not XML cannot be loaded; the plug-in posts exactly one user
            // notification, whose title is the failure text, and carries on with Defaults.
            File.WriteAllText(Path.Combine(configurationRoot, SettingsFile), "not xml");

            using (var host = await Host.Start(pluginRoot, configurationRoot))
            {
                Assert.Equal(Resources.Failed_to_load_Zebra_Printer_Attachment_Settings, Assert.Single(host.Notifications));
                Assert.Equal(ZebraPrinterSettings.Defaults, new ZebraPrinterSettings(host.Attachment));
            }
        }

        [Fact]
        public void SettingsSurviveTheXmlFileAndCompareByValue()
        {
            // All five settings are set so the XML round trip covers each of them.
            var settings = new ZebraPrinterSettings { PrinterName = "Zebra_ZD420", CopiesPerPlot = 2, LabelTemplate = "Sample", PrintFromDataIdName = "Print", PrePlotPrint = true };
            var path = Path.Combine(TempFolder(), "settings.cfg");

            ZebraPrinterSettings.Manager.Serialize(path, settings);
            var loaded = ZebraPrinterSettings.Manager.Deserialize(path);

            // Equality is by value: == and GetHashCode agree after the round trip, changing one
            // field makes != true, and Equals(null) is false rather than throwing.
            Assert.True(loaded == settings);
            Assert.Equal(settings.GetHashCode(), loaded.GetHashCode());
            loaded.PrePlotPrint = false;
            Assert.True(loaded != settings);
            Assert.False(settings.Equals(null));
            // An empty path is refused with ArgumentNullException before any file is touched.
            Assert.Throws<ArgumentNullException>(() => ZebraPrinterSettings.Manager.Serialize(string.Empty, settings));
        }

        [Fact]
        public async Task SampleLabelsAreCopiedWithoutOverwritingAndListed()
        {
            var (pluginRoot, configurationRoot) = Folders();
            // A user-edited Sample.prn already in the configuration labels must survive startup
            // unchanged, while Bag.prn, found only in the plug-in labels, is copied over.
            var edited = Path.Combine(configurationRoot, "Labels", "Sample.prn");
            Directory.CreateDirectory(Path.GetDirectoryName(edited));
            File.WriteAllText(edited, "^XA^FDedited^FS^XZ");
            File.Copy(Path.Combine(pluginRoot, "Labels", "Sample.prn"), Path.Combine(pluginRoot, "Labels", "Bag.prn"));

            using (var host = await Host.Start(pluginRoot, configurationRoot))
            {
                Assert.Equal("^XA^FDedited^FS^XZ", File.ReadAllText(edited));
                Assert.True(File.Exists(Path.Combine(configurationRoot, "Labels", "Bag.prn")));
                var templates = host.Panel.SettingsProvider.Settings.Single(s => s.Name == "LabelTemplate").ValueMetadata.PickList;
                // Sorted before comparing so the check does not depend on listing order.
                Assert.Equal(new[] { "Bag", "Sample" }, templates.PickListValues.OrderBy(n => n));
            }
        }

        [Fact]
        public async Task SavedPlotIsPrintedUnlessItsTriggerIdentifierIsEmpty()
        {
            using (var host = await Host.Start())
            {
                // PrintFromDataIdName names the map value that decides printing: Plot1 has "yes"
                // under Print and reaches the printer, Plot2 has an empty value and its save
                // finishes without printing.
                await host.Collect("PrintFromDataIdName=Print");

                // Under Mono the USB printer's last step needs System.Printing: reaching it shows the label was printed.
                var printed = await Assert.ThrowsAsync<FileNotFoundException>(() => host.Notifier.SavePlot(Plot1));
                Assert.Contains("System.Printing", printed.Message);
                await host.Notifier.SavePlot(Plot2);

                // After detaching from the collector, saving Plot1 no longer prints, so the call
                // returns normally.
                await host.Attachment.DetachFromCollector(null);
                await host.Notifier.SavePlot(Plot1);
            }
        }

        [Fact]
        public async Task PrePlotPrintingPrintsOnArrivalAndNotOnSave()
        {
            using (var host = await Host.Start())
            {
                // With pre-plot printing on, the hook prints for the current plot: (1,1) matches
                // Plot1's range and row, so it reaches the print step, and the following save of
                // Plot1 does not print again.
                await host.Collect("PrePlotPrint=true");

                host.Navigator.CurrentObserverPlot = new PlotPosition(1, 1);
                await Assert.ThrowsAsync<FileNotFoundException>(() => host.Attachment.PrePlotHook(0, 0, 0));
                await host.Notifier.SavePlot(Plot1);

                // No map plot sits at (9,9), so the hook finds nothing to print and returns
                // normally.
                host.Navigator.CurrentObserverPlot = new PlotPosition(9, 9);
                await host.Attachment.PrePlotHook(0, 0, 0);
            }
        }

        [Fact]
        public async Task LabelFieldsAreFilledFromThePlot()
        {
            using (var host = await Host.Start())
            {
                host.Attachment.Extractor = host.Map;
                host.Attachment.MapContext = new MapProjectContext { Name = "Field", SubMapContext = new SubMapContext { Name = "North" } };
                // Each field prefix is exercised: ELBELIA_ values are rounded and given units
                // (12.345 becomes "12.35 lb"), ID_ fields give identifiers, display names and map
                // names, the ID% pattern gives Id3 "1", the field at 1002,50 takes Id2 "Alpha",
                // TR_height finds the map's Height of 84, LB_date gives today's date, and an
                // unknown trait or prefix becomes empty.
                var template = string.Join("\n", "^XA", "^FDELBELIA_weight^FS", "^FDELBELIA_moist^FS", "^FDELBELIA_testw^FS", "^FDID_id1^FS",
                    "^FDID_nameid2^FS", "^FDID_mapname^FS", "^FDID_submapname^FS", "^FDID_variety^FS", "^FDID%O+id3/^FS", "^FO1002,50^FD002^FS",
                    "^FDTR_height^FS", "^FDTR_Missing^FS", "^FDLB_date^FS", "^FDXX_other^FS", "^XZ");

                var label = await new FormattedLabel(host.Attachment, template).FormatLabel(Plot1, new IdentifierConfiguration { Id2DisplayName = "Variety" });

                // The expected date is built with the current culture's short date pattern, the
                // same pattern the label field is expected to use.
                var date = DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                Assert.Equal(string.Join("\n", "^XA", "^FD12.35 lb^FS", "^FD13.2%^FS", "^FD56.1 lb/bu^FS", "^FD101^FS",
                    "^FDVariety^FS", "^FDField^FS", "^FDNorth^FS", "^FDAlpha^FS", "^FD1^FS", "^FO1002,50^FDAlpha^FS",
                    "^FD84^FS", "^FD^FS", "^FD" + date + "^FS", "^FD^FS", "^XZ"), label.RawZpl);
                // Without an attachment the template comes back unchanged, even with null
                // identifiers.
                Assert.Equal(template, (await new FormattedLabel(null, template).FormatLabel(Plot1, null)).RawZpl);
            }
        }

        [Fact]
        public async Task ShortcutsPauseResumeAndReprintOnlyCachedLabels()
        {
            using (var host = await Host.Start())
            {
                // The trailing PrinterName=None is applied after Collect's default queue and so
                // replaces it.
                await host.Collect("PrinterName=None");
                var paused = Resources.LabelPrintingDisabledMessageText;

                // F4 turns printing off and later on again; while it is off, each of the two F1
                // and two F2 presses warns with the paused text, giving four warnings, and the
                // saves add none; after F4 turns printing back on, the last F1 adds no warning.
                host.Attachment.HandleKeyPress(Key.F4, ModifierKeys.None);
                host.Attachment.HandleKeyPress(Key.F1, ModifierKeys.None);
                await host.Notifier.SavePlot(Plot1);
                host.Attachment.HandleKeyPress(Key.F1, ModifierKeys.None);
                host.Attachment.HandleKeyPress(Key.F2, ModifierKeys.None);
                await host.Notifier.SavePlot(Plot2);
                host.Attachment.HandleKeyPress(Key.F2, ModifierKeys.None);
                host.Attachment.HandleKeyPress(Key.F4, ModifierKeys.None);
                host.Attachment.HandleKeyPress(Key.F1, ModifierKeys.None);

                Assert.Equal(new[] { Resources.LabelPrintingDisabledActionText, paused, paused, paused, paused, Resources.LabelPrinterEnabledActionText }, host.Warnings);
            }
        }

        /// <summary>
        /// Does the host's part: services, CreatePlugin and RegisterServices, a map with two plots,
        /// and the warnings and notifications the plug-in raises.
        /// </summary>
        private sealed class Host : IDisposable
        {
            /// <summary>
            /// Warnings collects WarningOccurred messages; Notifications collects only the titles
            /// of user notifications.
            /// </summary>
            public readonly List<string> Warnings = new List<string>();
            public readonly List<string> Notifications = new List<string>();
            public readonly ZebraPrinterAttachmentCreator Creator = new ZebraPrinterAttachmentCreator();
            public readonly PluginServiceRegistrar Registrar = new PluginServiceRegistrar();
            public readonly InMemoryMap Map = new InMemoryMap();
            public readonly Navigator Navigator = new Navigator();
            public readonly PlotDataPersistenceNotifier Notifier = new PlotDataPersistenceNotifier();
            /// <summary>
            /// Set by Start and kept so a test can call CreatePlugin again with the same
            /// configuration and services.
            /// </summary>
            public ZebraPrinterAttachment Attachment;
            public PluginConfiguration Configuration;
            public IServiceProvider Services;

            /// <summary>
            /// Looked up after registration; Single requires exactly one panel provider.
            /// </summary>
            public ISettingPanelProvider Panel => Registrar.GetServices<ISettingPanelProvider>().Single();

            public static async Task<Host> Start(string pluginRoot = null, string configurationRoot = null)
            {
                var host = new Host();
                // Subscribed before the plug-in is created, because loading settings during
                // creation can already post a notification, as the unreadable-settings test
                // expects.
                UserNotificationPost.Posted += host.Notify;
                // Fresh folders are made only when pluginRoot is missing; callers pass both roots
                // together.
                if (pluginRoot == null)
                {
                    (pluginRoot, configurationRoot) = Folders();
                }

                // Plot1 carries every value the label test fills in; Plot2 has an empty Print
                // value and no weight fields.
                host.Map.AddPlot(Plot1, new Dictionary<string, string> { ["Variety"] = "Alpha", ["Print"] = "yes", ["Height"] = "84", ["Weight"] = "12.345", ["Moisture"] = "13.2", ["TestWeight"] = "56.1" });
                host.Map.AddPlot(Plot2, new Dictionary<string, string> { ["Variety"] = "Bravo", ["Print"] = "", ["Height"] = "79" });
                // The map serves as both storage access and identifier context, and the notifier
                // and navigator are the Host's own, so tests can save plots and move the current
                // plot.
                var services = new ServiceCollection()
                    .AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance)
                    .AddSingleton<IAsyncDispatcher>(new AsyncDispatcher())
                    .AddSingleton<IPlotDataPersistenceNotifier>(host.Notifier)
                    .AddSingleton<INavigator>(host.Navigator)
                    .AddSingleton<IMapStorageAccess>(host.Map)
                    .AddSingleton<IIdentifierContext>(host.Map)
                    .BuildServiceProvider();
                var configuration = new PluginConfiguration
                {
                    PluginRoot = pluginRoot,
                    ConfigurationRoot = configurationRoot,
                    ResourceRoots = new[] { AppDomain.CurrentDomain.BaseDirectory },
                    FileSystem = new FileSystem(),
                };

                (host.Configuration, host.Services) = (configuration, services);
                // Creation runs before RegisterServices, so the registrar receives the instance
                // just created; the warning handler is attached afterwards, so warnings raised
                // during creation are not collected.
                host.Attachment = (ZebraPrinterAttachment)await host.Creator.CreatePlugin(configuration, services);
                host.Creator.RegisterServices(host.Registrar);
                host.Attachment.WarningOccurred += (sender, e) => host.Warnings.Add(e.Message);
                return host;
            }

            /// <summary>Applies the settings, hands over the map and starts a collection on the Zebra_ZD420 queue.</summary>
            public async Task Collect(params string[] settings)
            {
                // Queue and template defaults come first, so a caller's setting with the same name
                // overrides them; each "name=value" pair is split at '=' and must be accepted.
                foreach (var setting in new[] { "PrinterName=Zebra_ZD420", "LabelTemplate=Sample" }.Concat(settings).Select(s => s.Split('=')))
                {
                    Assert.True(Attachment.SetSetting(setting[0], setting[1], true));
                }

                // The map and identifiers are handed over before attaching and preparing, so
                // collection starts with them in place.
                Attachment.Extractor = Map;
                Attachment.Identifiers = new IdentifierConfiguration { Id1DisplayName = "Entry", Id2DisplayName = "Variety", Id3DisplayName = "Rep" };
                await Attachment.AttachToCollector(null);
                await Attachment.SetupForCollect();
            }

            public void Dispose()
            {
                UserNotificationPost.Posted -= Notify;
            }

            private void Notify(string title, string message)
            {
                // Only the title is kept; the event passes the title first and the message second.
                Notifications.Add(title);
            }
        }
    }
}
