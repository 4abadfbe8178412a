/*
 * Builds the settings panel content, adding a single entry keyed by the localized Help resource
 * whose value is the help app icon view from the base class.
 */
using System.Collections.Immutable;
using System.Windows;
using ELBELIA.Melbevo.Attachments.Properties;
using ELBELIA.Alta;
using JuniperSystems.Mvvm;

namespace ELBELIA.Melbevo.Attachments
{
    internal class ZebraPrinterSettingContentProvider : SettingsContentProviderBase
    {
        public ZebraPrinterSettingContentProvider(IAsyncDispatcher dispatcher) : base(dispatcher)
        {
        }

        protected override ImmutableDictionary<string, object>.Builder ComposeSettingsContent(ImmutableDictionary<string, object>.Builder builder)
        {
            builder.Add(Resources.Help, GetAppIconView(AppIcon.Help));
            return builder;
        }
    }
}
