/*
 * Creates one shared ZebraPrinterAttachment for the plugin host, exposes it under several service
 * interfaces, and releases it on teardown. CreatePlugin resolves a logger factory and a dispatcher
 * from the service provider, builds the attachment only if none exists, and returns it.
 * RegisterServices reads the stored attachment and dispatcher, so it must run after CreatePlugin;
 * called earlier, the panel provider constructor throws ArgumentNullException. The nested panel
 * provider forwards its name, image, settings and info to the attachment and hands content lookups
 * to a help-only content provider.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Melbevo.Attachments.Properties;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using JuniperSystems.Mvvm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Melbevo.Attachments
{
    public class ZebraPrinterAttachmentCreator : IPluginCreator
    {
        private ZebraPrinterAttachment _attachment;
        private IAsyncDispatcher _dispatcher;

        public Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider)
        {
            var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
            // The dispatcher is replaced on every call, even when an existing attachment is reused
            // below.
            this._dispatcher = serviceProvider.GetRequiredService<IAsyncDispatcher>();

            // Repeated calls return the same instance, and the new configuration is ignored until
            // DestroyPlugin clears the field.
            if (this._attachment == null)
            {
                this._attachment = new ZebraPrinterAttachment(configuration, serviceProvider, loggerFactory);
            }                     

            return Task.FromResult((IEnableable)this._attachment);
        }

        public async Task DestroyPlugin()
        {
            if (this._attachment != null)
            {                
                // Releases the attachment and forgets it, so a later CreatePlugin makes a new one.
                await this._attachment.TryDisposeAsync();
                this._attachment = null;
            }
        }

        public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
        {
            // Each call builds a new panel provider, while the other four registrations all expose
            // the same attachment object.
            serviceRegistrar.RegisterService<ISettingPanelProvider>(new ZebraPrinterSettingPanelProvider(this._attachment, this._dispatcher));
            serviceRegistrar.RegisterService<IDiagnosticsProvider>(this._attachment);
            serviceRegistrar.RegisterService<IMapDataConsumer>(this._attachment);
            serviceRegistrar.RegisterService<ICollectionAware>(this._attachment);
            serviceRegistrar.RegisterService<IKeyHandler>(this._attachment);
        }

        public ImmutableDictionary<string, object> ConfigurationData => null;

        public class ZebraPrinterSettingPanelProvider : ISettingPanelProvider, IDisposable, ISettingsContentProvider
        {
            private readonly ZebraPrinterAttachment _attachment;
            private readonly ZebraPrinterSettingContentProvider _settingsContentProvider;

            public ZebraPrinterSettingPanelProvider(ZebraPrinterAttachment attachment, IAsyncDispatcher dispatcher)
            {
                this._attachment = attachment ?? throw new ArgumentNullException(nameof(attachment));
                this._settingsContentProvider = new ZebraPrinterSettingContentProvider(dispatcher);
            }

            public string DisplayName => this._attachment.DisplayName;

            public string ImagePath => this._attachment.ImagePath;

            public ISettingsProvider SettingsProvider => _attachment;

            public IInfoProvider InfoProvider => _attachment;

            public System.Collections.Generic.IList<ISettingPanelItem> PanelItems => null;

            /// <summary>
            /// Added handlers are discarded, so subscribers to this event are never called.
            /// </summary>
            public event EventHandler<AsyncEventArgs> SettingsChanged
            {
                add { }
                remove { }
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Holds nothing to release; derived classes can override this to add cleanup.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
            }

            /// <summary>
            /// Lookups pass to a content provider whose only composed entry is the help view.
            /// </summary>
            public object GetContent(string settingName)
            {
                return _settingsContentProvider.GetContent(settingName);
            }
        }
    }    
}
