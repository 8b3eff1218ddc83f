using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// Provides built-in e-conomic API operations and reusable guarded document workflows
/// </summary>
public partial class EConomicService : IEConomicService
{
    /// <summary>
    /// Validates first, then verifies /self and self-heals stale agreement mismatches
    /// </summary>
    public virtual async Task<(EConomicSelf Self, string Error)> TestConnectionAsync(int storeScope, int previousAgreementNumber = 0)
    {
        //load settings from nop DB so the freshest values are validated
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);
        //remember the previous number (passed in or saved) so it can be migrated if /self reports a different one
        var agreementNumber = previousAgreementNumber > 0 ? previousAgreementNumber : settings.AgreementNumber;

        //validate connection settingss
        var connection = CreateConnection(settings, storeScope);
        if (!connection.IsDemo && !connection.HasTokens)
            return (null, await _localizationService.GetResourceAsync("MelveVo.EConomicIntegration.Admin.Config.ValidateError"));

        //refresh the access token if expired, then call the agreement endpoint
        var response = await _apiClient.GetSelfAsync(connection);
        var self = response.Data;
        if (!response.IsSuccess || !(self?.AgreementNumber > 0))
        {
            //prefer the mapped error payload, else fall back to the generic message
            var error = response.IsSuccess
                ? "The e-conomic API did not return a valid agreement."
                : response.Error;

            //write one log with the method, API error code, message, path and status
            await _logService.LogAsync(settings, storeScope, EConomicLogType.Connection, EConomicLogLevel.Error,
                $"{await _localizationService.GetResourceAsync("MelveVo.EConomicIntegration.Admin.Config.Log.ValidationFailed")}{error}",
                response.FormatDetails());
            return (null, error);
        }

        //self-heal a stale saved number so receipts target the right agreement
        if (self.AgreementNumber != settings.AgreementNumber)
            await ClearCacheAsync();
        await SaveProfileAsync(storeScope, self);

        //clear the stale per-store customer assignment once when changing agreements
        //the new agreement later receives its head number from customer policy
        if (agreementNumber > 0 && agreementNumber != self.AgreementNumber
                                && settings.SharedCustomerNumber > 0)
        {
            var settingStoreId = await GetSettingStoreAsync(settings, s => s.SharedCustomerNumber, storeScope);
            settings.SharedCustomerNumber = 0;
            await _settingService.SaveSettingAsync(settings, s => s.SharedCustomerNumber, settingStoreId, false);

            //bust caches so the assignment update is visible before proceeding
            await _settingService.ClearCacheAsync();

            //record the detach for audit, live or demo
            await _logService.LogAsync(settings, storeScope, EConomicLogType.Customer, EConomicLogLevel.Warning,
                $"EConomic agreement changed to {self.AgreementNumber} from {agreementNumber}; the previous store customer assignment was detached.");
        }

        //record the successful connection with the active account details
        await _logService.LogAsync(settings, storeScope, EConomicLogType.Connection, EConomicLogLevel.Success,
            $"EConomic connection active. " +
            $"Agreement: {self.AgreementNumber} | Company: {self.Company?.Name} | " +
            $"Base currency: {self.Settings?.BaseCurrency} | App: {self.Application?.Name} | Mode: " +
            (connection.IsDemo ? "demo" : "live"),
            response.FormatDetails());

        //reload the saved values so the endpoint snapshot stays current
        settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);

        //warm the pickers and refresh any stale snapshot copies from saved settings
        var lists = await GetListsAsync(settings, storeScope);

        //log partial refresh problems
        if (lists.Errors.Any())
            await _logService.LogAsync(settings, storeScope, EConomicLogType.Connection, EConomicLogLevel.Warning,
                $"EConomic endpoint snapshot {self.AgreementNumber} refresh completed with errors: {string.Join("; ", lists.Errors.Distinct())}");

        return (self, null);
    }
}
