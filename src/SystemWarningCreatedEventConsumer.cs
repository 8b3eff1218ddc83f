/*
 * Adds an entry to the admin system warnings list when the injected TestDataPlugin's licence
 * message call returns text, prefixing that text with the plugin's system name.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.EConomicIntegration
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _vsn;
        public SystemWarningCreatedEventConsumer(TestDataPlugin vsn) 
        { _vsn = vsn; }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var message = await _vsn.GetMessageAboutLicenceAsync();
            // A null or empty message means there is nothing to show, so no warning is added.
            if (string.IsNullOrEmpty(message)) return;

            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginLog.SystemName}. {message}",
                DontEncode = true
            });
        }
    }
}
