/*
 * Provides the shared plumbing for the e-conomic integration, covering license checks, order
 * notes, choosing which store's settings and credentials apply, and building API connections.
 * Remote lists and the agreement profile are cached per agreement, so lookups against the same
 * agreement reuse data until the cache time runs out. The debug flag is read from settings once
 * per instance and then reused. Per-store semaphores are static, so every instance shares one lock
 * per store id. Generic product numbers come from settings, fall back to defaults and are
 * de-duplicated.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure.Cache;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Infrastructure;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// e-conomic integration service
/// </summary>
public partial class EConomicService(EmailAccountSettings _emailAccountSettings,
    ZENDATRALogger zendatraLogger,
    IAddressService _addressService,
    ICustomerService _customerService,
    IDownloadService _downloadService,
    IEConomicLogService _logService,
    IEConomicOrderSyncService _orderSyncService,
    IEmailAccountService _emailAccountService,
    ILanguageService _languageService,
    ILocalizationService _localizationService,
    ILogger _logger,
    IMessageTemplateService _messageTemplateService,
    IMessageTokenProvider _messageTokenProvider,
    INopFileProvider _fileProvider,
    IOrderProcessingService _orderProcessingService,
    IOrderService _orderService,
    ISettingService _settingService,
    IStaticCacheManager _staticCacheManager,
    IStoreService _storeService,
    IWorkflowMessageService _workflowMessageService,
    EConomicHttpClient _apiClient,
    EConomicInvoiceBuilder _documentBuilder,
    TestDataPlugin vsn) : IEConomicService
{
    #region Fields

    /// <summary>
    /// Stays null until the first LogMessageAsync call, then holds the loaded value for the rest of
    /// this instance's life, so later setting changes are not picked up by the same instance.
    /// </summary>
    private bool? showDebugInfo;

    /// <summary>
    /// Static and keyed by store id, so every service instance shares one lock per store; entries
    /// are created on demand and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _storeLocks = new();

    #endregion

    #region Utilities

    protected async Task LogMessageAsync(string message)
    {
        // The first call loads the settings without a store id and stores the flag; later calls
        // skip the settings load. Messages are dropped whenever the flag is false.
        if (showDebugInfo ?? (showDebugInfo = (await _settingService.LoadSettingAsync<EConomicIntegrationSettings>()).showDebugInfo).Value)
            await zendatraLogger.LogMessageAsync(message);
    }

    protected static SemaphoreSlim GetStoreLock(int storeId)
    {
        // SemaphoreSlim(1, 1) lets only one holder in at a time. If two threads race, GetOrAdd may
        // build an extra semaphore, but only one is stored and returned to both.
        return _storeLocks.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));
    }

    protected static string NewIdempotencyKey(string kind, int id)
    {
        // The "N" format gives 32 hex digits without hyphens, so order 42 yields "order-42-"
        // followed by those digits. Because the random part comes last, any shortening to the
        // maximum length trims it first.
        return CommonHelper.EnsureMaximumLength($"{kind}-{id}-{Guid.NewGuid():N}", EConomicDefaults.IdempotencyKeyLength);
    }

    protected async Task<string?> CheckLicenseAsync()
    {
        var status = await vsn.GetLicenseStatusAsync();

        // Only Expired and TrialExpired block; every other status returns null, which callers read
        // as a usable license.
        if (status != LicenseStatus.Expired && status != LicenseStatus.TrialExpired)
            return null;

        var message = await vsn.GetMessageAboutLicenceAsync();

        // Falls back to a generic text when the license message is blank.
        return string.IsNullOrWhiteSpace(message)
            ? "License is not valid."
            : message;
    }

    protected async Task<int> AddOrderNoteAsync(int orderId, string note, bool displayToCustomer = false, int downloadId = 0)
    {
        try
        {
            // Internal notes get an "E-conomic: " prefix, while notes shown to the customer keep
            // the text unchanged.
            var orderNote = new OrderNote
            {
                OrderId = orderId,
                Note = displayToCustomer ? note : $"E-conomic: {note}",
                DisplayToCustomer = displayToCustomer,
                DownloadId = downloadId,
                CreatedOnUtc = DateTime.UtcNow
            };

            await _orderService.InsertOrderNoteAsync(orderNote);

            return orderNote.Id;
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Failed to add order note to order {orderId}. Error: {exception.Message}");

            // Insert failures are swallowed and 0 is returned instead of an id. The error is
            // logged only when debug output is on.
            return 0;
        }
    }

    protected async Task<int> GetSettingStoreAsync<TPropType>(EConomicIntegrationSettings settings,
        Expression<Func<EConomicIntegrationSettings, TPropType>> keySelector, int storeId)
    {
        // Returns the store id only when that store has its own saved value for the selected
        // setting; otherwise 0 points to the all-stores value. For example, store 3 with no
        // override for the key gives 0.
        return storeId > 0 && await _settingService
            .SettingExistsAsync(settings, keySelector, storeId)
                ? storeId
                : 0;
    }

    protected async Task<int> GetConnectionStoreAsync(EConomicIntegrationSettings settings, int storeScope)
    {
        // Demo mode needs no tokens, so the requested scope is returned as is, even 0.
        if (settings?.UseDemoAgreement == true && settings.AgreementNumber > 0)
            return storeScope;

        if (storeScope > 0)
        {
            // Both tokens must be saved at the store level itself for the requested store to count
            // as having its own connection.
            var hasStoreConnection = await _settingService
                .SettingExistsAsync(settings, x => x.AppSecretToken, storeScope) &&
                await _settingService
                .SettingExistsAsync(settings, x => x.AgreementGrantToken, storeScope);

            if (hasStoreConnection)
                return storeScope;
        }

        // Settings loaded per store may include values inherited from the all-stores scope. The
        // first store in the returned order with both tokens wins.
        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            var storeSettings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(store.Id);

            if (!string.IsNullOrWhiteSpace(storeSettings.AppSecretToken) &&
                !string.IsNullOrWhiteSpace(storeSettings.AgreementGrantToken))
                return store.Id;
        }

        // 0 means no store with credentials was found.
        return 0;
    }

    protected virtual async Task<(IList<T> Items, EConomicResponse<List<T>>? ErrorResponse)> GetCachedListAsync<T>(EConomicConnection connection, CacheKey cacheKey,
        Func<EConomicConnection, Task<EConomicResponse<List<T>>>> request)
    {
        // Scoping the key by agreement keeps different agreements from sharing cached lists.
        var key = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, EConomicHttpClient.GetAgreementKey(connection));

        key.CacheTime = EConomicDefaults.ListCacheMinutes;

        var items = await _staticCacheManager.GetAsync<List<T>>(key);

        // The second tuple element is null only on a cache hit.
        if (items is not null)
            return (items, null);

        var response = await request(connection);

        // Failures are not cached, so the next call asks the API again. The caller gets an empty
        // list plus the failing response.
        if (!response.IsSuccess)
            return ([], response);

        // A successful response with no data is cached as an empty list. The successful response
        // is also returned in the ErrorResponse slot.
        items = response.Data ?? [];

        await _staticCacheManager.SetAsync(key, items);

        return (items, response);
    }

    protected virtual async Task<(EConomicSelf? Profile, EConomicResponse<EConomicSelf>? ErrorResponse)> GetCachedSelfAsync(EConomicConnection connection)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(EConomicCacheKeys.SelfCacheKey, EConomicHttpClient.GetAgreementKey(connection));

        // Cached for 60 minutes per agreement.
        key.CacheTime = 60;

        var profile = await _staticCacheManager.GetAsync<EConomicSelf>(key);

        if (profile is not null)
            return (profile, null);

        var response = await _apiClient.GetSelfAsync(connection);

        // Failed or empty responses return no profile and are not cached.
        if (!response.IsSuccess || response.Data is null)
            return (null, response);

        await _staticCacheManager.SetAsync(key, response.Data);

        return (response.Data, response);
    }

    protected virtual async Task SetProductExistsAsync(EConomicConnection connection, string productNumber)
    {
        // The product number is trimmed and lower-cased, so "ABC " and "abc" share one cache
        // entry. A null product number would throw here.
        var key = _staticCacheManager.PrepareKeyForDefaultCache(EConomicCacheKeys.ProductNumberCacheKey,
            EConomicHttpClient.GetAgreementKey(connection),
            productNumber.Trim().ToLowerInvariant());

        key.CacheTime = 60;

        // The stored string only marks the product as known to exist for this agreement.
        await _staticCacheManager.SetAsync(key, "exists");
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a value indicating whether API connection fields are present in settings.
    /// </summary>
    public virtual bool IsConnected(EConomicIntegrationSettings? settings)
    {
        // A positive agreement number is required in every case.
        if (settings == null || settings.AgreementNumber <= 0)
            return false;

        // Demo mode needs no tokens.
        if (settings.UseDemoAgreement)
            return true;

        var appSecretToken = string.IsNullOrWhiteSpace(settings.AppSecretToken)
            ? string.Empty
            : settings.AppSecretToken;

        // Outside demo mode, both tokens must be non-blank.
        return !string.IsNullOrWhiteSpace(appSecretToken) &&
               !string.IsNullOrWhiteSpace(settings.AgreementGrantToken);
    }

    /// <summary>
    /// Gets a value indicating whether integration is enabled and credentials are present.
    /// </summary>
    public virtual bool IsEnabledAndConfigured(EConomicIntegrationSettings? settings)
    {
        // Null settings give false, because Enabled must be exactly true.
        return settings?.Enabled == true && IsConnected(settings);
    }

    /// <summary>
    /// Creates an e-conomic connection from current settings.
    /// </summary>
    public virtual EConomicConnection CreateConnection(EConomicIntegrationSettings settings, int storeId)
    {
        // Builds the connection without checking IsConnected. A blank secret becomes an empty
        // string, and a null grant token stays null; other token values are trimmed.
        return new EConomicConnection
        {
            StoreId = storeId,
            IsDemo = settings.UseDemoAgreement,
            AppSecretToken = string.IsNullOrWhiteSpace(settings.AppSecretToken)
                ? string.Empty
                : settings.AppSecretToken.Trim(),
            AgreementGrantToken = settings.AgreementGrantToken?.Trim(),
            AgreementNumber = settings.AgreementNumber,
        };
    }

    /// <summary>
    /// Returns generic product definitions from nopCommerce settings.
    /// </summary>
    public static IList<(string ProductNumber, string NameKey, bool VatIncluded)> GetGenericProducts(EConomicIntegrationSettings settings)
    {
        // A blank setting takes the default; any other value is trimmed.
        static string orDefault(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        var products = new (string ProductNumber, string NameKey, bool VatIncluded)[]
        {
            (orDefault(settings.ProductNumberGoods, EConomicDefaults.DefaultProductNumberGoods), EConomicDocumentTexts.ProductGoods, true),
            (orDefault(settings.ProductNumberGoodsNoVat, EConomicDefaults.DefaultProductNumberGoodsNoVat), EConomicDocumentTexts.ProductGoodsNoVat, false),
            (orDefault(settings.ProductNumberShipping, EConomicDefaults.DefaultProductNumberShipping), EConomicDocumentTexts.ProductShipping, true),
            (orDefault(settings.ProductNumberPaymentFee, EConomicDefaults.DefaultProductNumberPaymentFee), EConomicDocumentTexts.ProductPaymentFee, true),
            (orDefault(settings.ProductNumberGiftCard, EConomicDefaults.DefaultProductNumberGiftCard), EConomicDocumentTexts.ProductGiftCard, false),
            (orDefault(settings.ProductNumberRounding, EConomicDefaults.DefaultProductNumberRounding), EConomicDocumentTexts.ProductRounding, false)
        };

        // Grouping ignores case and keeps the first entry in array order. For example, if goods
        // and shipping are both "1000", only the goods entry survives, with VatIncluded true. The
        // result therefore holds between one and six products.
        return products
            .GroupBy(x => x.ProductNumber, StringComparer.InvariantCultureIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }
    #endregion
}
