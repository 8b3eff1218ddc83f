/*
 * Removes the e-conomic connection for a store scope. Scope 0 empties the default tokens, turns
 * off the demo flag and saves these as default values. A store scope instead deletes that store's
 * overrides for the grant token, demo flag, agreement, company details and shared customer number,
 * so the store falls back to the default settings. Both paths clear the setting cache and the
 * plugin cache, then log the removal.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// e-conomic business logic service.
/// </summary>
public partial class EConomicService : IEConomicService
{
    public async Task<(bool Success, string Message)> DisconnectAsync(int storeScope)
    {
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);
        // A store scope that has no connection of its own resolves to 0; the method then returns
        // failure instead of touching the default connection.
        var connectionStore = await EffectiveStoreScopeAsync(settings, storeScope);
        if (storeScope > 0 && connectionStore == 0)
            return (false, string.Empty);

        if (storeScope == 0)
        {
            // The app secret token is cleared only at the default scope; the store path does not
            // delete a store-level value for it.
            settings.AppSecretToken = string.Empty;
            settings.AgreementGrantToken = string.Empty;
            settings.UseDemoAgreement = false;

            await _settingService.SaveSettingAsync(settings, x => x.AppSecretToken, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.AgreementGrantToken, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.UseDemoAgreement, 0, false);

            // The setting cache is cleared before SaveProfileAsync runs, and again after both
            // paths.
            await _settingService.ClearCacheAsync();
            await SaveProfileAsync();
        }
        else
        {
            await _settingService.DeleteSettingAsync(settings, x => x.AgreementGrantToken, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.UseDemoAgreement, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.AgreementNumber, storeScope);

            await _settingService.DeleteSettingAsync(settings, x => x.CompanyName, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.BaseCurrency, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.ApplicationName, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.ConnectionCreatedOnUtc, storeScope);

            await _settingService.DeleteSettingAsync(settings, x => x.SharedCustomerNumber, storeScope);
        }

        await _settingService.ClearCacheAsync();
        await ClearCacheAsync();

        await _logService.LogAsync(settings, storeScope, EConomicLogType.Connection, EConomicLogLevel.Success, storeScope == 0 ? "Default connection removed" : "Connection removed");

        // On success the message is null.
        return (true, null);
    }
}
