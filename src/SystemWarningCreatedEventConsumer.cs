/*
 * Handles the system-warning event by asking the plugin for a licence message and, when one
 * exists, adding it to the event's warning list.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using MelveVo.Plugin.Marketplace.Allegro;

namespace MelveVo.Plugin.Marketplace.Allegro
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly AllegroMarketplacePlugin _plugin;
        public SystemWarningCreatedEventConsumer(AllegroMarketplacePlugin plugin)
        {
            _plugin = plugin;
        }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var text = await _plugin.GetMessageAboutLicenceAsync();
            // A null or empty message adds nothing, so the warning list stays as it was.
            if (string.IsNullOrEmpty(text))
                return;

            // The text becomes "SystemName: message", and DontEncode leaves any markup in the
            // message unescaped.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = PluginLog.SystemName + ": " + text,
                DontEncode = true
            });
        }
    }
}
