/*
 * Stores the identity of the connected e-conomic agreement in the plugin settings. Settings are
 * loaded for the chosen store scope, filled from the self description or cleared when it is null,
 * and saved under the store that EffectiveStoreScopeAsync returns, which may differ from the scope
 * they were loaded for.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Data;
using FluentMigrator.Infrastructure;
using Microsoft.AspNetCore.Http;
using MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure.Cache;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public partial class EConomicService
    {
		#region Methods

		/// <inheritdoc />
		public virtual async Task SaveProfileAsync(int storeScope = 0, EConomicSelf self = null)
		{
            //load settings for a chosen store scope
            var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);
		    var connectionStore = await EffectiveStoreScopeAsync(settings, storeScope);
		    // A null self clears the profile: agreement number 0, empty names and currency, and no
		    // connection time.
		    settings.AgreementNumber = self?.AgreementNumber ?? 0;
		    settings.CompanyName = self?.Company?.Name ?? string.Empty;
		    settings.BaseCurrency = self?.Settings?.BaseCurrency ?? string.Empty;
		    settings.ApplicationName = self?.Application?.Name ?? string.Empty;
		    // The connection time is stamped with the current UTC time only when a profile is
		    // given.
		    settings.ConnectionCreatedOnUtc = self == null ? null : DateTime.UtcNow;

		    // Each of these five saves passes false so the cache is not cleared after every save;
		    // the single clear below covers them all.
		    await _settingService.SaveSettingAsync(settings, _ => _.AgreementNumber, connectionStore, false);
		    await _settingService.SaveSettingAsync(settings, _ => _.CompanyName, connectionStore, false);
		    await _settingService.SaveSettingAsync(settings, _ => _.BaseCurrency, connectionStore, false);
		    await _settingService.SaveSettingAsync(settings, _ => _.ApplicationName, connectionStore, false);
		    await _settingService.SaveSettingAsync(settings, _ => _.ConnectionCreatedOnUtc, connectionStore, false);

		    // Without this call, readers of the cached settings could keep seeing the old profile,
		    // because every save above skipped cache clearing.
		    await _settingService.ClearCacheAsync();
		}

        #endregion
    }
}
