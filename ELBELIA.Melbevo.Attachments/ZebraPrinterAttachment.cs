/*
 * Prints thermal labels for plots while a plot collector runs, as a device attached to that
 * collector. The constructor registers the device properties, copies the sample .prn label
 * templates from the plugin root into the configuration root, loads settings and fills in the help
 * text. Labels print either before each plot (PrePlotHook, when PrePlotPrint is set) or after the
 * plot's data is saved (WhenPlotDataSaved otherwise). Both paths go through ShouldPrint and then
 * PrintFormattedLabel. PrintFormattedLabel formats the selected template against the plot's data,
 * caches the result and prints it. Function keys reprint the cached labels, print the bare
 * template and toggle printing. SetupForCollect has to run first, because it resolves the printer
 * and loads the template.
 */
using System.ComponentModel;
using System.Reflection;
using AsyncAwaitBestPractices;
using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using SELVEREN.Printing;
using SELVEREN.Printing.Exceptions;
using SELVEREN.Printing.Printers;
using JuniperSystems.Core.IO;
using JuniperSystems.Mvvm.Notification;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;

#pragma warning disable S2933 // Fields that are only assigned in the constructor should be "readonly"

namespace ELBELIA.Melbevo.Attachments
{
    /// <summary>
    /// Acts at once as a device with stored settings, a collector attachment driven by plot hooks,
    /// a consumer of map data (its Extractor is used for identifier lookups) and a keyboard
    /// handler.
    /// </summary>
    public class ZebraPrinterAttachment : Device, IPlotCollectorAttachment, IMapDataConsumer, IKeyHandler
    {
        /// <summary>
        /// Each public name below is the key of one device property. RegisterProperties registers
        /// it and the matching accessor reads and writes through it, so the same string must reach
        /// both places.
        /// </summary>
        [Localizable(false)]
        public static readonly string ZpaCopiesPropertyName = "CopiesPerPlot";
        [Localizable(false)]
        public static readonly string ZpaHelpKeysPropertyName = "HelpKeys";
        [Localizable(false)]
        public static readonly string ZpaHelpLabelSyntaxPropertyName = "HelpLabelSyntax";
        [Localizable(false)]
        public static readonly string ZpaHelplabelTextPropertyName = "HelpLabelText";
        [Localizable(false)]
        public static readonly string ZpaHelpPrinterPropertyName = "HelpPrinterText";
        /// <summary>
        /// Used as a subfolder name under both the plugin root (sample templates) and the
        /// configuration root (templates the pick list offers).
        /// </summary>
        [Localizable(false)]
        public static readonly string ZpaLabelsFolderName = "Labels";
        [Localizable(false)]
        public static readonly string ZpaLabelTemplatePropertyName = "LabelTemplate";
        [Localizable(false)]
        public static readonly string ZpaPrintEnabledFromDataPropertyName = "PrintFromDataIdName";
        [Localizable(false)]
        public static readonly string ZpaPrinterNamePropertyName = "PrinterName";

        private const string AttachmentName = "Zebra";
        /// <summary>
        /// Two slots, so the cache holds the current plot's label at First and the previous plot's
        /// label at Last; F1 and F2 rely on exactly that layout.
        /// </summary>
        private const int FormattedLabelCacheSize = 2;
        private const string SettingsDirName = "Settings";
        private const string SettingsFileName = "zebraPrinterAttachementSettings.cfg";
        /// <summary>
        /// Kept next to the main settings file; while it exists, LoadStoredSettings reads it
        /// instead of the main file.
        /// </summary>
        private const string TemporarySettingsFileName = "zebraPrinterAttachementSettings.cfg.sdw";

        private readonly PluginConfiguration _configuration;
        /// <summary>
        /// Newest label first. It is trimmed to FormattedLabelCacheSize by AddLabelToLocalCache and
        /// emptied by SetupForCollect.
        /// </summary>
        private readonly LinkedList<ThermalLabel> _formattedLabelCache;
        private readonly IServiceProvider _serviceProvider;
        public override string Version { get; } = Assembly.GetExecutingAssembly().GetInformationalVersion();

        private string _dataPath;
        private IPlotDataPersistenceNotifier _dataPersistenceNotifier;
        private LabelPickList _labelPickList;
        private string _labelTemplatePath;
        /// <summary>
        /// Stays null until SetupForCollect finds the named printer, and stays null if that printer
        /// is not installed; PrintLabel then does nothing.
        /// </summary>
        private IThermalPrinter _printer;
        /// <summary>
        /// Loaded by CreateLabelFromTemplate and null while no LabelTemplate is set, in which case
        /// PrintFormattedLabel returns without formatting.
        /// </summary>
        private ThermalLabel _selectedLabelTemplate;
        /// <summary>
        /// Toggled only by F4 and separate from the device's IsEnabled. Labels are still formatted
        /// and cached while it is set; only sending them to the printer is suppressed.
        /// </summary>
        private bool _userDisabled;

        public ZebraPrinterAttachment(PluginConfiguration configuration, IServiceProvider serviceProvider,
            ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            // Order matters in the steps below. RegisterProperties creates _labelPickList, which
            // LoadStoredLabels needs through UpdateZebraLabelsFolder, and it registers the
            // property keys that the later steps assign. LoadResourceHelp runs last, so the help
            // properties end up holding resource text.
            _configuration = configuration;
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _printer = null;
            _formattedLabelCache = new LinkedList<ThermalLabel>();
            _userDisabled = false;

            RegisterProperties();
            LoadStoredLabels();
            LoadStoredSettings();
            LoadResourceHelp();
        }

        public int CopiesPerPlot
        {
            get => GetPropertyValue<int>(ZpaCopiesPropertyName);
            set => SetPropertyValue(ZpaCopiesPropertyName, value);
        }

        public string HelpKeys
        {
            get => GetPropertyValue<string>(ZpaHelpKeysPropertyName);
            set => SetPropertyValue(ZpaHelpKeysPropertyName, value);
        }

        public string HelpLabelSyntax
        {
            get => GetPropertyValue<string>(ZpaHelpLabelSyntaxPropertyName);
            set => SetPropertyValue(ZpaHelpLabelSyntaxPropertyName, value);
        }

        public string HelpLabelText
        {
            get => GetPropertyValue<string>(ZpaHelplabelTextPropertyName);
            set => SetPropertyValue(ZpaHelplabelTextPropertyName, value);
        }

        public string HelpPrinterText
        {
            get => GetPropertyValue<string>(ZpaHelpPrinterPropertyName);
            set => SetPropertyValue(ZpaHelpPrinterPropertyName, value);
        }

        public override string ImagePath
        {
            get
            {
                // Prefers the image in the plugin root, then the first resource root that contains
                // it; FirstOrDefault yields null when no root has the file.
                var localImage = Path.Combine(_configuration.PluginRoot, "ZebraPrinterAttachment.png");
                return File.Exists(localImage) ? localImage
                    : _configuration.ResourceRoots
                        .Select(dir => Path.Combine(dir, "ZebraPrinterAttachment.png"))
                        .FirstOrDefault(File.Exists);
            }
        }

        public string LabelTemplate
        {
            get => GetPropertyValue<string>(ZpaLabelTemplatePropertyName);
            set => SetPropertyValue(ZpaLabelTemplatePropertyName, value);
        }

        public string LabelTemplateFolder { get; set; }

        /// <summary>
        /// Keyed by the property expression rather than a string constant. When true, labels print
        /// from PrePlotHook and WhenPlotDataSaved returns at once, so each plot is labelled by only
        /// one of the two paths.
        /// </summary>
        public bool PrePlotPrint
        {
            get => GetPropertyValue<bool>(() => PrePlotPrint);
            set => SetPropertyValue(() => PrePlotPrint, value);
        }

        public string PrinterName
        {
            get => GetPropertyValue<string>(ZpaPrinterNamePropertyName);
            set => SetPropertyValue(ZpaPrinterNamePropertyName, value);
        }

        /// <summary>
        /// Names an identifier whose value gates printing per plot; left empty, ShouldPrint lets
        /// every plot print.
        /// </summary>
        public string PrintFromDataIdName
        {
            get => GetPropertyValue<string>(ZpaPrintEnabledFromDataPropertyName);
            set => SetPropertyValue(ZpaPrintEnabledFromDataPropertyName, value);
        }

        public void HandleKeyPress(Key key, ModifierKeys modifierKeys)
        {
            // F1 reprints the newest cached label, the one for the current plot, and needs at
            // least one entry.
            if (key == Key.F1 && _formattedLabelCache.Count > 0)
            {
                if (!_userDisabled)
                {
                    var formattedLabel = _formattedLabelCache.First?.Value;
                    if (formattedLabel == null)
                        ToastNotificationPost.SendError(Properties.Resources.ZebraPrinterAttachment_A_formatted_label_was_not_found_for_the_current_plot);
                    PrintLabel(formattedLabel);
                }
                else
                {
                    RaiseWarningOccurred(new WarningEventArgs(Properties.Resources.LabelPrintingDisabledMessageText));
                }
            }

            // F2 needs two entries; Last is then the previous plot's label. Example: after plots A
            // then B the cache is [B, A], so F1 prints B and F2 prints A.
            if (key == Key.F2 && _formattedLabelCache.Count >= 2)
            {
                if (!_userDisabled)
                {
                    var formattedLabel = _formattedLabelCache.Last?.Value;
                    if (formattedLabel == null)
                        ToastNotificationPost.SendError(Properties.Resources.ZebraPrinterAttachment_A_formatted_label_was_not_found_for_the_previous_plot);
                    PrintLabel(formattedLabel);
                }
                else
                {
                    RaiseWarningOccurred(new WarningEventArgs(Properties.Resources.LabelPrintingDisabledMessageText));
                }
            }

            // F3 reloads the template from its file and prints it unformatted. Without a printer,
            // SetupForCollect runs first; that also empties the label cache, so F1 and F2 have
            // nothing to reprint until the next plot is labelled.
            if (key == Key.F3)
            {
                if (_printer == null)
                    SetupForCollect().ContinueWith(_ =>
                    {
                        CreateLabelFromTemplate();
                        if (_selectedLabelTemplate != null) PrintLabel(_selectedLabelTemplate);
                    }).SafeFireAndForget();
                else
                {
                    CreateLabelFromTemplate();
                    if (_selectedLabelTemplate != null) PrintLabel(_selectedLabelTemplate);
                }
            }

            // The warning text reports the new state, which is the opposite of the state tested
            // here.
            if (key == Key.F4)
            {
                if (_userDisabled)
                {
                    RaiseWarningOccurred(new WarningEventArgs(Properties.Resources.LabelPrinterEnabledActionText));
                    _userDisabled = false;
                }
                else
                {
                    RaiseWarningOccurred(new WarningEventArgs(Properties.Resources.LabelPrintingDisabledActionText));
                    _userDisabled = true;
                }
            }
        }

        #region IMapDataConsumer

        public IMapDataExtractor Extractor { get; set; }

        public MapProjectContext MapContext { get; set; }

        #endregion IMapDataConsumer

        #region Device implementation

        public override IDescriptionProvider DescriptionProvider => null;
        public override string Name => AttachmentName;

        #endregion Device implementation

        #region IPlotCollectorAttachment

        public DataPosition DataPosition { get; set; }

        public IdentifierConfiguration Identifiers { get; set; }

        /// <summary>
        /// Runs synchronously and returns an already completed task. Clearing the cache keeps F1
        /// and F2 from reprinting labels from an earlier collection, and reloading the template
        /// picks up a changed LabelTemplate setting.
        /// </summary>
        public Task SetupForCollect()
        {
            _formattedLabelCache.Clear();

            // The printer is resolved only while none is held, so a printer that was not installed
            // is looked up again on the next call; changing PrinterName after a successful lookup
            // keeps the old printer.
            if (_printer == null)
            {
                var provider = new PrinterProvider();
                try
                {
                    // Only PrinterNotInstalledException is caught here; any other exception from
                    // the lookup propagates to the caller.
                    _printer = provider.GetPrinter(PrinterName);
                }
                catch (PrinterNotInstalledException e)
                {
                    Logger.LogError("Unable to find printer ({0})", PrinterName);
                    Logger.LogError(e, "Unable to get printer");
                }
            }

            CreateLabelFromTemplate();
            return Task.CompletedTask;
        }

        public Task AttachToCollector(IPlotCollector collector)
        {
            // Subscribes once, so attaching twice cannot add a second handler that would print
            // every saved plot twice.
            if (_dataPersistenceNotifier == null)
            {
                _dataPersistenceNotifier = _serviceProvider.GetRequiredService<IPlotDataPersistenceNotifier>();
                _dataPersistenceNotifier.PlotDataSaved += WhenPlotDataSaved;
            }

            return Task.CompletedTask;
        }

        public Task CompleteCycle(int observer, int cycle, int completedCycles, bool flush)
        {
            return Task.CompletedTask;
        }

        public Task CompletePlot(int observer, int currentCycle, int completedCycles)
        {
            return Task.CompletedTask;
        }

        public Task DetachFromCollector(IPlotCollector collector)
        {
            // Clearing the field lets a later AttachToCollector resolve the notifier and subscribe
            // again.
            if (_dataPersistenceNotifier != null)
            {
                _dataPersistenceNotifier.PlotDataSaved -= WhenPlotDataSaved;
                _dataPersistenceNotifier = null;
            }

            return Task.CompletedTask;
        }

        public Task HandleEnterPress()
        {
            return Task.CompletedTask;
        }

        public Task PostCycleHook(int observer, int cycle, int completedCycles, bool flush)
        {
            return Task.CompletedTask;
        }

        public Task PostPlotHook(int observer, int currentCycle, int completedCycles)
        {
            return Task.CompletedTask;
        }

        public Task PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus,
            int errorCode, Exception exception)
        {
            return Task.CompletedTask;
        }

        public Task PreCycleHook(int observer, int cycle, int completedCycles, bool flush)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The pre-plot path. The navigator's current observer plot gives the physical range and
        /// row; these are mapped to a data position before formatting. PrintFormattedLabel ignores
        /// a null position.
        /// </summary>
        public async Task PrePlotHook(int observer, int currentCycle, int cyclesCompleted)
        {
            if (!PrePlotPrint)
                return;

            var navigator = _serviceProvider.GetRequiredService<INavigator>();
            var shouldPrint = await ShouldPrint(navigator.CurrentObserverPlot);
            if (!shouldPrint)
                return;

            Logger.LogInformation("Printing label for physical Range:{Range}, Row:{Row}",
                navigator.CurrentObserverPlot.Range, navigator.CurrentObserverPlot.Row);

            var mapStorageAccess = _serviceProvider.GetRequiredService<IMapStorageAccess>();
            var identifierContext = _serviceProvider.GetRequiredService<IIdentifierContext>();
            var dataPosition = await DataPositionHelper
                                .GetDataPosition(navigator.CurrentObserverPlot.Range,
                                    navigator.CurrentObserverPlot.Row,
                                    mapStorageAccess, identifierContext, navigator);

            await PrintFormattedLabel(dataPosition);
        }

        public Task PreScriptHook(int observer, CycleScriptType scriptType)
        {
            return Task.CompletedTask;
        }

        public void SetDataPath(string path)
        {
            _dataPath = path;
        }

        #endregion IPlotCollectorAttachment

        /// <summary>
        /// Points the label pick list at rootFolder/Labels; a null or empty root leaves the folder
        /// the list already had.
        /// </summary>
        public void UpdateZebraLabelsFolder(string rootFolder)
        {
            // set the folder based on the attachment folders configuration
            if (!string.IsNullOrEmpty(rootFolder))
            {
                _labelPickList.UpdateLabelFolderPath(Path.Combine(rootFolder, ZpaLabelsFolderName));
            }
        }

        protected override Task DisableDevice()
        {
            Logger.LogDebug("Zebra printer attachment disabled.");
            return Task.CompletedTask;
        }

        protected override Task<bool> EnableDevice()
        {
            Logger.LogDebug("Zebra printer attachment enabled.");
            return Task.FromResult(true);
        }

        /// <summary>
        /// The base settings are saved first; StoreSettings then writes this attachment's settings
        /// to a file chosen by IsEnabled.
        /// </summary>
        protected override async Task SaveSettingsCore()
        {
            await base.SaveSettingsCore();
            StoreSettings();
        }

        /// <summary>
        /// Pushes at the front and trims the back. Example: [B, A] plus C gives [C, B, A], and
        /// removing the last entry leaves [C, B].
        /// </summary>
        private void AddLabelToLocalCache(ThermalLabel formattedLabel)
        {
            _formattedLabelCache.AddFirst(formattedLabel);
            if (_formattedLabelCache.Count > FormattedLabelCacheSize)
                _formattedLabelCache.RemoveLast();
        }

        /// <summary>
        /// Builds a new ThermalLabel on each call from the path the pick list gives for the
        /// template name. An empty LabelTemplate leaves the previously loaded template in place,
        /// and load errors propagate to the caller.
        /// </summary>
        private void CreateLabelFromTemplate()
        {
            if (!string.IsNullOrEmpty(LabelTemplate))
            {
                _labelTemplatePath = _labelPickList.GetLabelPath(LabelTemplate);
                _selectedLabelTemplate = new ThermalLabel();
                _selectedLabelTemplate.LoadZplLabelFromFile(_labelTemplatePath);
            }
        }

        /// <summary>
        /// Resolves a config file in three steps: an existing file under ConfigurationRoot is
        /// returned; otherwise a file of the same name under PluginRoot is copied there; otherwise
        /// null. All checks go through the file system abstraction on the configuration.
        /// </summary>
        private string GetOrCreateConfigPath(string configDirectoryName, string filename)
        {
            var path = _configuration.FileSystem.Path;
            var directory = _configuration.FileSystem.Directory;
            var file = _configuration.FileSystem.File;

            // we're going to make sure the setting directory exists and if not we'll create it
            var configDir = path.Combine(_configuration.ConfigurationRoot, configDirectoryName);
            var configPath = path.Combine(configDir, filename);
            // A missing config directory is created here, and the method then falls through to the
            // plugin copy, because a new directory cannot already hold the file.
            if (!directory.Exists(configDir))
            {
                directory.CreateDirectory(configDir);
            }
            else if (file.Exists(configPath))
            {
                // if it exists lets try to load it.
                return configPath;
            }

            // so our config directory doesn't contain what we need, lets check the plugin directory,
            // if it exists there lets copy it down to the config directory
            var pluginDir = path.Combine(_configuration.PluginRoot, configDirectoryName);
            if (!directory.Exists(pluginDir))
            {
                // no reason to have this directory in the plugin if there isn't a setting we can copy
                directory.CreateDirectory(pluginDir);
            }

            var pluginFilePath = path.Combine(pluginDir, filename);
            // lets make sure the sample folder is populated
            if (file.Exists(pluginFilePath))
            {
                // copy the sample to the Settings folder
                Logger.LogInformation("Copying default file {0} to config directory", filename);
                if (!directory.Exists(configDir)) // double check it didn't get created some how, if it did do nothing
                {
                    directory.CreateDirectory(configDir);
                }

                // Copies without overwriting. That is enough here, since this point is reached
                // only when the target file does not exist.
                file.Copy(pluginFilePath, configPath);
                return configPath;
            }

            // if you somehow got here, its not good ... your sampling folder doesn't exist, possibly the
            // plugin didn't include the sample libraries, or somehow didn't copy over
            Logger.LogWarning("No default file found that matched the filename {0}", filename);
            // A null result tells LoadStoredSettings that there is no settings file anywhere and
            // that defaults must be written.
            return null;
        }

        private void LoadResourceHelp()
        {
            HelpPrinterText = Properties.Resources.HelpPrinterText;

            HelpLabelText = Properties.Resources.HelpLabelText;

            // Concatenated in this order, so the order of the resource strings is the order in
            // which the syntax help reads.
            HelpLabelSyntax = Properties.Resources.HelpLabelSyntaxDescriptionText +
                              Properties.Resources.HelpLabelSyntaxID_mapname +
                              Properties.Resources.HelpLabelSyntaxID_submapname +
                              Properties.Resources.HelpLabelSyntaxLB_date +
                              Properties.Resources.HelpLabelSyntaxLB_time +
                              Properties.Resources.HelpLabelSyntaxID_id1Text +
                              Properties.Resources.HelpLabelSyntaxID_id2Text +
                              Properties.Resources.HelpLabelSyntaxID_id3Text +
                              Properties.Resources.HelpLabelSyntax00001Text +
                              Properties.Resources.HelpLabelSyntax00002Text +
                              Properties.Resources.HelpLabelSyntax00003Text +
                              Properties.Resources.HelpLabelSyntaxID_id1nameText +
                              Properties.Resources.HelpLabelSyntaxID_id2nameText +
                              Properties.Resources.HelpLabelSyntaxID_id3nameText +
                              Properties.Resources.HelpLabelSyntaxID_identifierNameText +
                              Properties.Resources.HelpLabelSyntaxHM_weightText +
                              Properties.Resources.HelpLabelSyntaxHM_moistText +
                              Properties.Resources.HelpLabelSyntaxHM_testwText +
                              Properties.Resources.HelpLabelSyntaxTR_traitNameText;

            HelpKeys = Properties.Resources.HelpKeysF1Text +
                       Properties.Resources.HelpKeysF2Text +
                       Properties.Resources.HelpKeysF3Text +
                       Properties.Resources.HelpKeysF4Text;
        }

        private void LoadStoredLabels()
        {
            // Only *.prn files are copied, and only when no file of that name exists yet under the
            // configuration root, so templates already present there are never overwritten by the
            // samples.
            var sampleLabels =
                Directory.EnumerateFiles(Path.Combine(_configuration.PluginRoot, ZpaLabelsFolderName), "*.prn");
            var copyTo = Path.Combine(_configuration.ConfigurationRoot, ZpaLabelsFolderName);
            if (!Directory.Exists(copyTo))
                Directory.CreateDirectory(copyTo);
            foreach (var file in sampleLabels)
            {
                var filename = Path.GetFileName(file);
                if (!string.IsNullOrEmpty(filename))
                {
                    var copyPath = Path.Combine(_configuration.ConfigurationRoot, ZpaLabelsFolderName, filename);
                    if (!File.Exists(copyPath))
                    {
                        File.Copy(file, copyPath, false);
                    }
                }
            }

            // After the copy the pick list offers the templates under ConfigurationRoot/Labels,
            // not the plugin's folder.
            UpdateZebraLabelsFolder(_configuration.ConfigurationRoot);
        }

        /// <summary>
        /// Settings are taken from the first source that exists: the temporary file, then the
        /// config file, then the built-in defaults. Any exception shows an error to the user and
        /// falls back to the defaults.
        /// </summary>
        private void LoadStoredSettings()
        {
            try
            {
                var path = _configuration.FileSystem.Path;
                var file = _configuration.FileSystem.File;

                var configFilePath = GetOrCreateConfigPath(SettingsDirName, SettingsFileName);
                var configDir = path.GetDirectoryName(configFilePath);
                // The null check skips the temporary-file lookup when there is no directory name,
                // for example when no config path was found.
                if (configDir != null)
                {
                    // The temporary file is written by StoreSettings while the device is disabled,
                    // and it takes precedence over the main settings file when present; a save
                    // while enabled removes it.
                    var tempSavedSettingsPath = path.Combine(configDir, TemporarySettingsFileName);
                    if (file.Exists(tempSavedSettingsPath))
                    {
                        Logger.LogInformation("Loading zebra settings from temporary settings file");
                        ZebraPrinterSettings.Manager.Deserialize(tempSavedSettingsPath)
                            .LoadAllSettings(this);
                        return;
                    }
                }

                // check to see if the config file exists, if not create it so our deserialize
                // doesn't fail
                if (string.IsNullOrEmpty(configFilePath))
                {
                    // in this scenario we don't have a settings file anywhere,
                    // so lets make one
                    Logger.LogWarning("No default or config settings found.  Recreating Default settings file.");
                    // Writes the defaults into the plugin's Settings folder. On the next start
                    // GetOrCreateConfigPath finds that file there and copies it into the config
                    // folder.
                    var defaultSettingsPath = path.Combine(_configuration.PluginRoot, SettingsDirName, SettingsFileName);
                    ZebraPrinterSettings.Manager.Serialize(defaultSettingsPath, ZebraPrinterSettings.Defaults);
                    ZebraPrinterSettings.Defaults.LoadAllSettings(this);
                }
                else
                {
                    ZebraPrinterSettings.Manager.Deserialize(configFilePath).LoadAllSettings(this);
                }
            }
            catch (Exception e)
            {
                UserNotificationPost.SendError(e.Message, Properties.Resources.Failed_to_load_Zebra_Printer_Attachment_Settings);
                ZebraPrinterSettings.Defaults.LoadAllSettings(this);
            }
        }

        /// <summary>
        /// Formats the raw template against the plot's data position and identifiers. The label is
        /// cached before the _userDisabled check, so F1 and F2 can still reprint it after printing
        /// is turned back on. CopiesPerPlot is limited to 1–20 by its registered validator.
        /// </summary>
        private async Task PrintFormattedLabel(DataPosition dataPosition)
        {
            if (_selectedLabelTemplate == null)
                return;

            if (dataPosition == null)
                return;

            var formatter = new FormattedLabel(this, _selectedLabelTemplate.RawZpl);
            var formattedLabel = await formatter.FormatLabel(dataPosition, Identifiers);
            AddLabelToLocalCache(formattedLabel);

            if (!_userDisabled)
                PrintLabel(formattedLabel, CopiesPerPlot);
            else
                RaiseWarningOccurred(new WarningEventArgs(Properties.Resources.LabelPrintingDisabledMessageText));
        }

        /// <summary>
        /// Does nothing when there is no printer or no label. Only JsPrinterException is handled:
        /// the error event is raised as retryable, and if a handler sets Retry, the same label and
        /// copy count are sent again through a recursive call, as often as the handler keeps
        /// asking.
        /// </summary>
        private void PrintLabel(ThermalLabel formattedLabel, int copies = 1)
        {
            if (_printer != null && formattedLabel != null)
                try
                {
                    _printer.Print(formattedLabel, copies);
                }
                catch (JsPrinterException e)
                {
                    Logger.LogError(e, "Failed to print.");
                    var args = new ErrorEventArgs(Properties.Resources.FailedToPrintMessageText, e) { CanRetry = true };
                    RaiseErrorOccurred(args);
                    if (args.Retry)
                    {
                        Logger.LogInformation("Retrying label print");
                        PrintLabel(formattedLabel, copies);
                    }
                }
        }

        private void RegisterProperties()
        {
            // Created here because the LabelTemplate property's value metadata refers to this
            // instance, and UpdateZebraLabelsFolder later changes its folder.
            _labelPickList = new LabelPickList();

            // The first constructor argument is the category and the second the group. Printer and
            // PrePlotPrint fall under Settings/Printer, the label options under Settings/Label,
            // and the four help texts under Help as info entries.
            var deviceSetting = new DevicePropertyGrouping(SettingsDirName, "Printer")
            {
                CategoryDisplayName = Properties.Resources.Settings,
                GroupDisplayName = Properties.Resources.Printer
            };
            var labelSetting = new DevicePropertyGrouping(SettingsDirName, "Label")
            {
                CategoryDisplayName = Properties.Resources.Settings,
                GroupDisplayName = Properties.Resources.Label
            };
            var helpPrinterGroup = new DevicePropertyGrouping("Help", "Printer")
            {
                CategoryDisplayName = Properties.Resources.Help,
                GroupDisplayName = Properties.Resources.Printer
            };
            var helpLabelDesignerGroup = new DevicePropertyGrouping("Help", "LabelDesigner")
            {
                CategoryDisplayName = Properties.Resources.Help,
                GroupDisplayName = Properties.Resources.LabelDesigner
            };
            var helpLabelSyntaxGroup = new DevicePropertyGrouping("Help", "LabelSyntax")
            {
                CategoryDisplayName = Properties.Resources.Help,
                GroupDisplayName = Properties.Resources.LabelSyntax
            };
            var helpKeyedCommandsGroup = new DevicePropertyGrouping("Help", "KeyboardShortcuts")
            {
                CategoryDisplayName = Properties.Resources.Help,
                GroupDisplayName = Properties.Resources.KeyboardShortcuts
            };
            RegisterProperty<string>(ZpaHelpPrinterPropertyName,
                new DevicePropertyMetadata(Properties.Resources.Printer)).AsInfo(helpPrinterGroup);
            RegisterProperty<string>(ZpaHelplabelTextPropertyName,
                new DevicePropertyMetadata(Properties.Resources.LabelDesigner)).AsInfo(helpLabelDesignerGroup);
            RegisterProperty<string>(ZpaHelpLabelSyntaxPropertyName,
                new DevicePropertyMetadata(Properties.Resources.LabelSyntax)).AsInfo(helpLabelSyntaxGroup);
            RegisterProperty<string>(ZpaHelpKeysPropertyName,
                new DevicePropertyMetadata(Properties.Resources.KeyboardShortcuts)).AsInfo(helpKeyedCommandsGroup);
            RegisterProperty<string>(ZpaPrinterNamePropertyName,
                    new DevicePropertyMetadata(Properties.Resources.Printer,
                        Properties.Resources.PrinterPropertyDescriptionText),
                    new DevicePropertyValueMetadata(new PrinterPickList())).AsSetting(deviceSetting);
            // The validator bounds copies per plot to the range 1 through 20.
            RegisterProperty<int>(ZpaCopiesPropertyName,
                    new DevicePropertyMetadata(Properties.Resources.Copies_per_plot,
                        Properties.Resources.Copies_per_plot_description),
                    new DevicePropertyValueMetadata(new NumericPropertyValueValidator(1, 20),
                        DevicePropertyUnits.None))
                .AsSetting(labelSetting);
            RegisterProperty<string>(ZpaLabelTemplatePropertyName,
                    new DevicePropertyMetadata(Properties.Resources.LabelTemplate,
                        Properties.Resources.LabelTemplateDescriptionText),
                    new DevicePropertyValueMetadata(_labelPickList)).AsSetting(labelSetting);
            RegisterProperty<string>(ZpaPrintEnabledFromDataPropertyName,
                    new DevicePropertyMetadata(Properties.Resources.LabelTriggerId,
                        Properties.Resources.LabelTriggerIdDescriptionText))
                .AsSetting(labelSetting);
            RegisterProperty<bool>(() => PrePlotPrint,
                    new DevicePropertyMetadata(Properties.Resources.Pre_Plot_Print,
                        Properties.Resources.Pre_Plot_Description),
                    new DevicePropertyValueMetadata())
                .AsSetting(deviceSetting);
        }

        /// <summary>
        /// With PrintFromDataIdName empty, every plot prints. Otherwise the identifier of that name
        /// is looked up at the plot's range and row, with case ignored, and an empty value skips
        /// the plot. Extractor must therefore be set before a gating name is configured.
        /// </summary>
        private async Task<bool> ShouldPrint(PlotPosition dataPosition)
        {
            if (!string.IsNullOrEmpty(PrintFromDataIdName))
            {
                var idValue = await Extractor.GetIdentifierValue(
                    new IdentifierDataKey(PrintFromDataIdName,
                        new PlotKey(dataPosition.Range, dataPosition.Row)),
                    StringFilterComparison.CaseInsensitive);
                if (string.IsNullOrEmpty(idValue))
                {
                    Logger.LogInformation(
                        "Skipping print label due to empty id value for physical range:{Range}, row:{Row} id:{Id}",
                        dataPosition.Range, dataPosition.Row, PrintFromDataIdName);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Snapshots the current property values. While enabled, they go to the main file and any
        /// temporary file is deleted; while disabled, they go to the temporary file. The Settings
        /// folder exists because GetOrCreateConfigPath creates it during construction.
        /// </summary>
        private void StoreSettings()
        {
            Logger.LogInformation("Storing saved settings");
            var settings = new ZebraPrinterSettings(this);
            string filePath;
            var temporaryFilePath = Path.Combine(_configuration.ConfigurationRoot, SettingsDirName, TemporarySettingsFileName);
            // While the device is disabled, settings go to the temporary file so the main settings
            // file is left as it was; LoadStoredSettings prefers the temporary file when it
            // exists, so a save while enabled removes it.
            if (IsEnabled)
            {
                filePath = Path.Combine(_configuration.ConfigurationRoot, SettingsDirName, SettingsFileName);
                if (File.Exists(temporaryFilePath))
                    File.Delete(temporaryFilePath);
            }
            else
            {
                filePath = temporaryFilePath;
            }

            // The target is deleted before it is written, so the serializer always starts from a
            // fresh file.
            if (File.Exists(filePath))
                File.Delete(filePath);
            ZebraPrinterSettings.Manager.Serialize(filePath, settings);
        }

        /// <summary>
        /// The after-save path, used when PrePlotPrint is off. The saved plot itself serves as the
        /// data position for formatting, and the work runs inside e.HandleAsync.
        /// </summary>
        private async void WhenPlotDataSaved(object sender, PlotDataSavedEventArgs e)
        {
            if (PrePlotPrint)
                return;

            // Range and Row feed the identifier lookup in ShouldPrint; DisplayRange is used only
            // in the log message.
            var plotPosition = new PlotPosition(e.Plot.Range, e.Plot.Row);
            await e.HandleAsync(async () =>
            {
                var shouldPrint = await ShouldPrint(plotPosition);
                if (shouldPrint)
                {
                    Logger.LogInformation("Printing label for {Range}, {Row}", e.Plot.DisplayRange, e.Plot.Row);
                    await PrintFormattedLabel(e.Plot);
                }
            });
        }
    }
}
