// Host stand-in: the plug-in, settings-panel, map and collection interfaces of the field data
// collection application (ELBELIA.Alta), with only the members the plug-in calls, and a small
// in-memory map, navigator and plot-saved notifier that do the host's part for a run here.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Devices;
using JuniperSystems.Mvvm;

namespace ELBELIA.Alta
{
    public enum AppIcon
    {
        Help,
    }

    /// <summary>
    /// Composes the panel's content once, on first request. The real icon view is a WPF view; here
    /// the icon itself stands for it.
    /// </summary>
    public abstract class SettingsContentProviderBase
    {
        private ImmutableDictionary<string, object> _content;

        protected SettingsContentProviderBase(IAsyncDispatcher dispatcher)
        {
        }

        public object GetContent(string name)
        {
            if (_content == null)
            {
                _content = ComposeSettingsContent(ImmutableDictionary.CreateBuilder<string, object>()).ToImmutable();
            }

            return _content.TryGetValue(name, out var content) ? content : null;
        }

        protected abstract ImmutableDictionary<string, object>.Builder ComposeSettingsContent(ImmutableDictionary<string, object>.Builder builder);

        protected object GetAppIconView(AppIcon icon)
        {
            return icon;
        }
    }

    public interface IPlotDataPersistenceNotifier
    {
        event EventHandler<PlotDataSavedEventArgs> PlotDataSaved;
    }

    public class PlotDataSavedEventArgs : EventArgs
    {
        private readonly List<Task> _work = new List<Task>();

        public PlotDataSavedEventArgs(DataPosition plot)
        {
            Plot = plot;
        }

        public DataPosition Plot { get; }

        /// <summary>
        /// Runs a handler's work and lets the notifier await it; the returned task never faults,
        /// so the work's failure reaches the notifier and not the handler.
        /// </summary>
        public Task HandleAsync(Func<Task> work)
        {
            var task = work();
            _work.Add(task);
            return task.ContinueWith(_ => { }, TaskScheduler.Default);
        }

        public Task WhenHandled()
        {
            return Task.WhenAll(_work);
        }
    }

    /// <summary>
    /// Raises PlotDataSaved for each saved plot and awaits the work the handlers hand over.
    /// </summary>
    public class PlotDataPersistenceNotifier : IPlotDataPersistenceNotifier
    {
        public event EventHandler<PlotDataSavedEventArgs> PlotDataSaved;

        public Task SavePlot(DataPosition plot)
        {
            var args = new PlotDataSavedEventArgs(plot);
            PlotDataSaved?.Invoke(this, args);
            return args.WhenHandled();
        }
    }
}

namespace ELBELIA.Alta.Plugins
{
    public interface IEnableable
    {
        bool IsEnabled { get; }

        Task<bool> Enable();

        Task Disable();
    }

    public static class EnableableExtensions
    {
        /// <summary>
        /// Releases a plug-in: an enabled one is disabled.
        /// </summary>
        public static async Task TryDisposeAsync(this IEnableable enableable)
        {
            if (enableable.IsEnabled)
            {
                await enableable.Disable();
            }
        }
    }

    public class PluginConfiguration
    {
        public string PluginRoot { get; set; }

        public string ConfigurationRoot { get; set; }

        public IEnumerable<string> ResourceRoots { get; set; } = Enumerable.Empty<string>();

        public IFileSystem FileSystem { get; set; }
    }

    public interface IPluginCreator
    {
        ImmutableDictionary<string, object> ConfigurationData { get; }

        Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider);

        Task DestroyPlugin();

        void RegisterServices(IPluginServiceRegistrar serviceRegistrar);
    }

    public interface IPluginServiceRegistrar
    {
        void RegisterService<T>(T service);
    }

    /// <summary>
    /// Keeps the services a plug-in registers, by the type they are registered as.
    /// </summary>
    public class PluginServiceRegistrar : IPluginServiceRegistrar
    {
        private readonly List<KeyValuePair<Type, object>> _services = new List<KeyValuePair<Type, object>>();

        public void RegisterService<T>(T service)
        {
            _services.Add(new KeyValuePair<Type, object>(typeof(T), service));
        }

        public IEnumerable<T> GetServices<T>()
        {
            return _services.Where(s => s.Key == typeof(T)).Select(s => (T)s.Value);
        }
    }

    public interface IMapDataConsumer
    {
        IMapDataExtractor Extractor { get; set; }

        MapProjectContext MapContext { get; set; }
    }

    public interface ICollectionAware
    {
        Task AttachToCollector(IPlotCollector collector);

        Task DetachFromCollector(IPlotCollector collector);
    }

    public interface IPlotCollector
    {
    }

    public interface IPlotCollectorAttachment : ICollectionAware
    {
        IdentifierConfiguration Identifiers { get; set; }

        Task SetupForCollect();

        Task PrePlotHook(int observer, int currentCycle, int cyclesCompleted);
    }

    public interface IKeyHandler
    {
        void HandleKeyPress(Key key, ModifierKeys modifierKeys);
    }
}

namespace ELBELIA.Alta.Setup
{
    public interface ISettingPanelItem
    {
    }

    public interface ISettingPanelProvider
    {
        event EventHandler<AsyncEventArgs> SettingsChanged;

        string DisplayName { get; }

        string ImagePath { get; }

        ISettingsProvider SettingsProvider { get; }

        IInfoProvider InfoProvider { get; }

        IList<ISettingPanelItem> PanelItems { get; }
    }

    public interface ISettingsContentProvider
    {
        object GetContent(string settingName);
    }
}

namespace ELBELIA.Alta.Navigation
{
    public class PlotPosition
    {
        public PlotPosition(int range, int row)
        {
            Range = range;
            Row = row;
        }

        public int Range { get; }

        public int Row { get; }
    }

    public interface INavigator
    {
        PlotPosition CurrentObserverPlot { get; }
    }

    public class Navigator : INavigator
    {
        public PlotPosition CurrentObserverPlot { get; set; }
    }
}

namespace ELBELIA.Alta.Map
{
    public class DataPosition
    {
        public int Range { get; set; }

        public int Row { get; set; }

        public string DisplayRange => Range.ToString(CultureInfo.InvariantCulture);

        public string Id1 { get; set; }

        public string Id2 { get; set; }

        public string Id3 { get; set; }
    }

    public class IdentifierConfiguration
    {
        public string Id1DisplayName { get; set; }

        public string Id2DisplayName { get; set; }

        public string Id3DisplayName { get; set; }
    }

    public class SubMapContext
    {
        public string Name { get; set; }
    }

    public class MapProjectContext
    {
        public string Name { get; set; }

        public SubMapContext SubMapContext { get; set; }
    }

    public struct PlotKey
    {
        public PlotKey(int range, int row)
        {
            Range = range;
            Row = row;
        }

        public int Range { get; }

        public int Row { get; }
    }

    public enum RepetitiveId
    {
        None,
    }

    public enum StringFilterComparison
    {
        CaseSensitive,
        CaseInsensitive,
    }

    public class IdentifierDataKey
    {
        public IdentifierDataKey(string name, PlotKey plot)
        {
            Name = name;
            Plot = plot;
        }

        public string Name { get; }

        public PlotKey Plot { get; }
    }

    public class TraitDataKey
    {
        public TraitDataKey(string name, RepetitiveId repetition, PlotKey plot)
        {
            Name = name;
            Repetition = repetition;
            Plot = plot;
        }

        public string Name { get; }

        public RepetitiveId Repetition { get; }

        public PlotKey Plot { get; }
    }

    public interface IMapDataExtractor
    {
        /// <summary>A numeric reading in the given format; the name is matched exactly.</summary>
        Task<string> GetTraitValue(TraitDataKey key, string format);

        Task<string> GetTraitValue(TraitDataKey key, StringFilterComparison comparison, int observer, string defaultValue);

        Task<string> GetIdentifierValue(IdentifierDataKey key, StringFilterComparison comparison, string defaultValue = null);
    }

    public static class DataPositionHelper
    {
        /// <summary>The map's plot at the physical range and row, or null when there is none.</summary>
        public static Task<DataPosition> GetDataPosition(int range, int row, Storage.Map.IMapStorageAccess mapStorageAccess,
            IIdentifierContext identifierContext, Navigation.INavigator navigator)
        {
            return mapStorageAccess.GetDataPosition(new PlotKey(range, row));
        }
    }

    public interface IIdentifierContext
    {
    }
}

namespace ELBELIA.Alta.Storage.Map
{
    public interface IMapStorageAccess
    {
        Task<DataPosition> GetDataPosition(PlotKey plot);
    }

    /// <summary>
    /// An in-memory map: plots by range and row, each with Id1-Id3 and named values that serve
    /// as both its identifiers and its traits.
    /// </summary>
    public class InMemoryMap : IMapStorageAccess, IMapDataExtractor, IIdentifierContext
    {
        private readonly Dictionary<PlotKey, KeyValuePair<DataPosition, IDictionary<string, string>>> _plots =
            new Dictionary<PlotKey, KeyValuePair<DataPosition, IDictionary<string, string>>>();

        public void AddPlot(DataPosition plot, IDictionary<string, string> values)
        {
            _plots[new PlotKey(plot.Range, plot.Row)] = new KeyValuePair<DataPosition, IDictionary<string, string>>(plot, values);
        }

        public Task<DataPosition> GetDataPosition(PlotKey plot)
        {
            return Task.FromResult(_plots.TryGetValue(plot, out var entry) ? entry.Key : null);
        }

        public Task<string> GetTraitValue(TraitDataKey key, string format)
        {
            var value = GetValue(key.Plot, key.Name, StringComparison.Ordinal);
            return Task.FromResult(double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number.ToString(format, CultureInfo.InvariantCulture)
                : value ?? string.Empty);
        }

        public Task<string> GetTraitValue(TraitDataKey key, StringFilterComparison comparison, int observer, string defaultValue)
        {
            return Task.FromResult(GetValue(key.Plot, key.Name, ToComparison(comparison)) ?? defaultValue);
        }

        public Task<string> GetIdentifierValue(IdentifierDataKey key, StringFilterComparison comparison, string defaultValue = null)
        {
            return Task.FromResult(GetValue(key.Plot, key.Name, ToComparison(comparison)) ?? defaultValue);
        }

        private static StringComparison ToComparison(StringFilterComparison comparison)
        {
            return comparison == StringFilterComparison.CaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        }

        private string GetValue(PlotKey plot, string name, StringComparison comparison)
        {
            if (!_plots.TryGetValue(plot, out var entry))
            {
                return null;
            }

            return entry.Value.Where(v => string.Equals(v.Key, name, comparison)).Select(v => v.Value).FirstOrDefault();
        }
    }
}
