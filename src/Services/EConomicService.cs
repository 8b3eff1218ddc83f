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
public class EConomicService(EmailAccountSettings emailAccountSettings,
    ZENDATRALogger zendatraLogger,
    IAddressService addressService,
    ICustomerService customerService,
    IDownloadService downloadService,
    IEConomicLogService logService,
    IEConomicOrderSyncService orderSyncService,
    IEmailAccountService emailAccountService,
    ILanguageService languageService,
    ILocalizationService localizationService,
    ILogger logger,
    IMessageTemplateService messageTemplateService,
    IMessageTokenProvider messageTokenProvider,
    INopFileProvider fileProvider,
    IOrderProcessingService orderProcessingService,
    IOrderService orderService,
    ISettingService settingService,
    IStaticCacheManager staticCacheManager,
    IStoreService storeService,
    IWorkflowMessageService workflowMessageService,
    EConomicHttpClient economicHttpClient,
    EConomicInvoiceBuilder invoiceBuilder,
    TestDataPlugin vsn) : IEConomicService
{
    #region Fields

    private bool? showDebugInfo;

    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _storeLocks = new();

    #endregion

    #region Utilities

    protected async Task LogMessageAsync(string message)
    {
        if (showDebugInfo ?? (showDebugInfo = (await settingService.LoadSettingAsync<EConomicIntegrationSettings>()).showDebugInfo).Value)
            await zendatraLogger.LogMessageAsync(message);
    }

    protected static SemaphoreSlim GetStoreLock(int storeId)
    {
        return _storeLocks.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));
    }

    protected static string NewIdempotencyKey(string kind, int id)
    {
        return CommonHelper.EnsureMaximumLength($"{kind}-{id}-{Guid.NewGuid():N}", 64);
    }

    protected async Task<string?> CheckLicenseAsync()
    {
        var status = await vsn.GetLicenseStatusAsync();

        if (status != LicenseStatus.Expired && status != LicenseStatus.TrialExpired)
            return null;

        var message = await vsn.GetMessageAboutLicenceAsync();

        return string.IsNullOrWhiteSpace(message)
            ? "License is not valid."
            : message;
    }

    protected async Task<int> AddOrderNoteAsync(int orderId, string note, bool displayToCustomer = false, int downloadId = 0)
    {
        try
        {
            var orderNote = new OrderNote
            {
                OrderId = orderId,
                Note = displayToCustomer ? note : $"E-conomic: {note}",
                DisplayToCustomer = displayToCustomer,
                DownloadId = downloadId,
                CreatedOnUtc = DateTime.UtcNow
            };

            await orderService.InsertOrderNoteAsync(orderNote);

            return orderNote.Id;
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Failed to add order note to order {orderId}. Error: {exception.Message}");

            return 0;
        }
    }

    protected async Task<int> GetSettingStoreAsync<TPropType>(EConomicIntegrationSettings settings,
        Expression<Func<EConomicIntegrationSettings, TPropType>> keySelector, int storeId)
    {
        var storeScope = storeId > 0 && await settingService
            .SettingExistsAsync(settings, keySelector, storeId)
                ? storeId
                : 0;

        return storeScope;
    }

    protected async Task<int> GetConnectionStoreAsync(EConomicIntegrationSettings settings, int storeScope)
    {
        if (settings?.UseDemoAgreement == true && settings.AgreementNumber > 0)
            return storeScope;

        if (storeScope > 0)
        {
            var hasStoreConnection = await settingService
                .SettingExistsAsync(settings, x => x.AppSecretToken, storeScope) &&
                await settingService
                .SettingExistsAsync(settings, x => x.AgreementGrantToken, storeScope);

            if (hasStoreConnection)
                return storeScope;
        }

        foreach (var store in await storeService.GetAllStoresAsync())
        {
            var storeSettings = await settingService.LoadSettingAsync<EConomicIntegrationSettings>(store.Id);

            if (!string.IsNullOrWhiteSpace(storeSettings.AppSecretToken) &&
                !string.IsNullOrWhiteSpace(storeSettings.AgreementGrantToken))
                return store.Id;
        }

        return 0;
    }

    protected virtual async Task SaveProfileAsync(int storeScope, EConomicSelf self)
    {
        await settingService.SetSettingAsync($"{nameof(EConomicIntegrationSettings)}.{nameof(EConomicIntegrationSettings.AgreementNumber)}", self.AgreementNumber, storeScope, false);

        await settingService.SetSettingAsync($"{nameof(EConomicIntegrationSettings)}.{nameof(EConomicIntegrationSettings.Name)}", self.Name, storeScope, false);

        await settingService.SetSettingAsync($"{nameof(EConomicIntegrationSettings)}.{nameof(EConomicIntegrationSettings.CurrencyCode)}", self.CurrencyCode, storeScope, false);

        await settingService.SetSettingAsync($"{nameof(EConomicIntegrationSettings)}.{nameof(EConomicIntegrationSettings.CountryCode)}", self.Country.Code, storeScope, false);
    }

    protected virtual async Task<(IList<T> Items, EConomicResponse<List<T>>? ErrorResponse)> GetCachedListAsync<T>(EConomicConnection connection, CacheKey cacheKey,
        Func<EConomicConnection, Task<EConomicResponse<List<T>>>> request)
    {
        var key = staticCacheManager.PrepareKeyForDefaultCache(cacheKey, EConomicHttpClient.GetAgreementKey(connection));

        key.CacheTime = 60;

        var items = await staticCacheManager.GetAsync<List<T>>(key);

        if (items is not null)
            return (items, null);

        var response = await request(connection);

        if (!response.IsSuccess)
            return ([], response);

        items = response.Data ?? [];

        await staticCacheManager.SetAsync(key, items);

        return (items, response);
    }

    protected virtual async Task<(EConomicSelf? Profile, EConomicResponse<EConomicSelf>? ErrorResponse)> GetCachedSelfAsync(EConomicConnection connection)
    {
        var key = staticCacheManager.PrepareKeyForDefaultCache(EConomicCacheKeys.SelfCacheKey, EConomicHttpClient.GetAgreementKey(connection));

        key.CacheTime = 60;

        var profile = await staticCacheManager.GetAsync<EConomicSelf>(key);

        if (profile is not null)
            return (profile, null);

        var response = await economicHttpClient.GetSelfAsync(connection);

        if (!response.IsSuccess || response.Data is null)
            return (null, response);

        await staticCacheManager.SetAsync(key, response.Data);

        return (response.Data, response);
    }

    protected virtual async Task<(bool? Exists, EConomicResponse<EConomicProduct>? ErrorResponse)> ProductExistsAsync(EConomicConnection connection, string productNumber)
    {
        var response = await economicHttpClient.GetProductAsync(connection, productNumber);

        if (!response.IsSuccess)
            return (null, response);

        var documentNumber = response.Data?.Number?.Trim();
        var exists = response.StatusCode == 200 && !string.IsNullOrWhiteSpace(documentNumber) && documentNumber.Equals(productNumber);

        if (exists == true)
            await SetProductExistsAsync(connection, productNumber);

        return (exists, response);
    }

    protected virtual async Task SetProductExistsAsync(EConomicConnection connection, string productNumber)
    {
        var key = staticCacheManager.PrepareKeyForDefaultCache(EConomicCacheKeys.ProductNumberCacheKey,
            EConomicHttpClient.GetAgreementKey(connection),
            productNumber.Trim().ToLowerInvariant());

        key.CacheTime = 60;

        await staticCacheManager.SetAsync(key, "1");
    }

    protected virtual async Task<(int EConomicCustomerNumber, EConomicResponse<EConomicCustomer>? ErrorResponse)> CreateSharedCustomerAsync(EConomicIntegrationSettings settings,
        int storeId, EConomicConnection connection, EConomicAgreementLists lists, int keyId)
    {
        var nextCustomerNumber = (await customerService.GetCustomersAsync()).Max(x => x.EConomicCustomerNumber) + 1;

        var customerDraft = new EConomicCustomer
        {
            Number = nextCustomerNumber,
            Name = string.IsNullOrWhiteSpace(settings.DefaultCustomerName)
                ? "Internet Guest"
                : settings.DefaultCustomerName.Trim(),
            Currency = string.IsNullOrWhiteSpace(settings.DefaultCustomerCurrency)
                ? lists.Currencies.Select(x => x.Code)
                    .FirstOrDefault(c => c is "DKK")
                ?? lists.PaymentTerms.Select(x => x.Currency).FirstOrDefault()
                : settings.DefaultCustomerCurrency,
            Number_Identifier = settings.DefaultCustomerNumberIdentifier.ToString(),
            Term_Of_Payment = lists.PaymentTerms.Select(x => x.TermNumber)
                .FirstOrDefault() is var paymentTerms && paymentTerms > 0
                ? paymentTerms
                : null,
            Customer_Group = lists.CustomerGroups.Select(x => x.CustomerGroupNumber)
                .FirstOrDefault() is var customerGroup && customerGroup > 0
                ? customerGroup
                : null,
            Customer_Contact = new EConomicIdentifier { Number = 0 }
        };

        var matchingCountry = lists.Countries
            .Select(x => x.Code)
            .FirstOrDefault(x => x.Equals(settings.DefaultCustomerCountryCode));

        if (!string.IsNullOrWhiteSpace(matchingCountry))
            customerDraft.Country = matchingCountry;

        var matchingLayout = lists.Layouts
            .Select(x => x.LayoutNumber)
            .FirstOrDefault(x => x.Equals(settings.DefaultCustomerLayoutNumber));

        if (matchingLayout is > 0)
            customerDraft.Layout = new EConomicIdentifier() { Number = matchingLayout };

        var matchingVatZone = lists.VatZones
            .Select(x => x.VatZoneNumber)
            .FirstOrDefault(x => x.Equals(settings.DefaultCustomerVatZoneNumber));

        if (matchingVatZone is > 0)
            customerDraft.VAT_Zone = new EConomicIdentifier() { Number = matchingVatZone };

        var matchingBarred = lists.Bars
            .Select(x => x.BarredNumber)
            .FirstOrDefault(x => x.Equals(settings.DefaultBarredNumber));

        if (matchingBarred is > 0)
            customerDraft.Barred = new EConomicIdentifier() { Number = matchingBarred };

        var matchingPayment = lists.PaymentTypes
            .Select(x => x.PaymentTypeNumber)
            .FirstOrDefault(x => x.Equals(settings.DefaultPaymentTypeNumber));

        if (matchingPayment is > 0)
            customerDraft.Payment_Type = new EConomicIdentifier() { Number = matchingPayment };

        var matchingLanguage = lists.Languages
            .Select(x => x.LanguageNumber)
            .FirstOrDefault(x => x.Equals(settings.DefaultCustomerLanguageNumber));

        if (matchingLanguage is > 0)
            customerDraft.Language = new EConomicIdentifier() { Number = matchingLanguage };

        var retryCount = EConomicIntegrationDefaults.DefaultMaxPlaceholderCustomers + 1;

        for (var retry = 1; retry <= retryCount; retry++)
        {
            var response = await economicHttpClient.CreateCustomerAsync(connection, customerDraft);

            if (response.IsSuccess)
                return (nextCustomerNumber, response);

            if (retry == 1 && EConomicIntegrationDefaults.ConflictCodes.Contains(response.ErrorCode ?? string.Empty))
            {
                nextCustomerNumber = customerDraft.Number + 1;

                customerDraft.Number = nextCustomerNumber;

                continue;
            }

            return (0, response);
        }

        return (0, null);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a value indicating whether API connection fields are present in settings.
    /// </summary>
    public virtual bool IsConnected(EConomicIntegrationSettings? settings)
    {
        if (settings == null || settings.AgreementNumber <= 0)
            return false;

        if (settings.UseDemoAgreement)
            return true;

        var appSecretToken = string.IsNullOrWhiteSpace(settings.AppSecretToken)
            ? string.Empty
            : settings.AppSecretToken;

        return !string.IsNullOrWhiteSpace(appSecretToken) &&
               !string.IsNullOrWhiteSpace(settings.AgreementGrantToken);
    }

    /// <summary>
    /// Gets a value indicating whether integration is enabled and credentials are present.
    /// </summary>
    public virtual bool IsEnabledAndConfigured(EConomicIntegrationSettings? settings)
    {
        return settings?.Enabled == true && IsConnected(settings);
    }

    /// <summary>
    /// Creates an e-conomic connection from current settings.
    /// </summary>
    public virtual EConomicConnection CreateConnection(EConomicIntegrationSettings settings, int storeId)
    {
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
    /// Verifies connection credentials against e-conomic.
    /// </summary>
    public virtual async Task<(EConomicSelf Profile, string ErrorMessage)> TestConnectionAsync(int storeScope, int previousAgreementNumber = 0)
    {
        var connection = storeScope > 0
            ? await economicHttpClient.CreateConnectionAsync(storeScope)
            : await economicHttpClient.CreateConnectionAsync();

        if (connection == null)
            return (null, "Enter the e-conomic connection details first.");

        var lockObj = GetStoreLock(connection.StoreId);

        await lockObj.WaitAsync();
        try
        {
            var result = await economicHttpClient.GetSelfAsync(connection);

            if (!result.IsSuccess)
                return (null, result.ErrorReason ?? "The e-conomic service was not available.");

            if (result.Data == null)
                return (null, "The e-conomic profile response was empty.");

            if (previousAgreementNumber > 0 && previousAgreementNumber != result.Data.AgreementNumber)
                return (null, $"The e-conomic username belongs to agreement {result.Data.AgreementNumber}, not agreement {previousAgreementNumber}.");

            await SaveProfileAsync(storeScope,result.Data);

            await staticCacheManager.RemoveByPrefixAsync(EConomicCacheKeys.CachePrefixKey);

            await LogMessageAsync($"e-conomic profile loaded for {result.Data.Name}, agreement {result.Data.AgreementNumber}.");

            return (result.Data, null);
        }
        finally
        {
            lockObj.Release();
        }
    }

    /// <summary>
    /// Disconnects and removes stored e-conomic API connection.
    /// </summary>
    public virtual async Task<(bool Success, string ErrorMessage)> DisconnectAsync(int storeScope)
    {
        var connection = await economicHttpClient.CreateConnectionAsync(storeScope);

        if (connection == null)
            return (false, "e-conomic is not connected.");

        var lockObj = GetStoreLock(connection.StoreId);

        await lockObj.WaitAsync();
        try
        {
            var settings = await settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);

            await settingService.DeleteSettingAsync(settings, x => x.AppSecretToken, storeScope);

            await settingService.DeleteSettingAsync(settings, x => x.AgreementGrantToken, storeScope);

            await settingService.DeleteSettingAsync(settings, x => x.AgreementNumber, storeScope);

            await staticCacheManager.RemoveByPrefixAsync(EConomicCacheKeys.CachePrefixKey);

            await LogMessageAsync("e-conomic connection removed from nopCommerce settings.");

            return (true, null);
        }
        finally
        {
            lockObj.Release();
        }
    }

    /// <summary>
    /// Loads e-conomic configuration lists.
    /// </summary>
    public virtual async Task<EConomicAgreementLists> GetListsAsync(EConomicIntegrationSettings settings, int storeId)
    {
        var lists = new EConomicAgreementLists();

        if (!IsEnabledAndConfigured(settings))
        {
            lists.ErrorMessage = "e-conomic is not connected.";

            return lists;
        }

        var connection = CreateConnection(settings, storeId);

        async Task<List<T>> loadListAsync<T>(Func<EConomicConnection, Task<EConomicResponse<List<T>>>> request, CacheKey cacheKey)
        {
            var (items, invalidResult) = await GetCachedListAsync(connection, cacheKey, request);

            if (invalidResult != null && string.IsNullOrWhiteSpace(lists.ErrorMessage))
                lists.ErrorMessage = $"{invalidResult.ErrorReason ?? "Invalid response."} {invalidResult.Raw ?? "{}"}".Trim();

            return items.ToList();
        }

        lists.Layouts = await loadListAsync(economicHttpClient.GetLayoutsAsync, EConomicCacheKeys.LayoutsCacheKey);

        lists.CustomerGroups = await loadListAsync(economicHttpClient.GetCustomerGroupsAsync, EConomicCacheKeys.CustomerGroupsCacheKey);

        lists.VatZones = await loadListAsync(economicHttpClient.GetVatZonesAsync, EConomicCacheKeys.VatZonesCacheKey);

        lists.Bars = await loadListAsync(economicHttpClient.GetBarsAsync, EConomicCacheKeys.BarsCacheKey);

        lists.PaymentTypes = await loadListAsync(economicHttpClient.GetPaymentTypesAsync, EConomicCacheKeys.PaymentTypesCacheKey);

        lists.Countries = await loadListAsync(economicHttpClient.GetCountriesAsync, EConomicCacheKeys.CountriesCacheKey);

        lists.Languages = await loadListAsync(economicHttpClient.GetLanguagesAsync, EConomicCacheKeys.LanguagesCacheKey);

        lists.Currencies = await loadListAsync(economicHttpClient.GetCurrenciesAsync, EConomicCacheKeys.CurrenciesCacheKey);

        lists.PaymentTerms = await loadListAsync(economicHttpClient.GetPaymentTermsAsync, EConomicCacheKeys.PaymentTermsCacheKey);

        await LogMessageAsync($"Loaded e-conomic configuration lists for agreement {connection.AgreementNumber}.");

        return lists;
    }

    /// <summary>
    /// Returns product numbers that do not exist in e-conomic.
    /// </summary>
    public virtual async Task<IList<string>> GetMissingProductsAsync(EConomicIntegrationSettings settings, int storeId)
    {
        var missing = new List<string>();

        if (!IsEnabledAndConfigured(settings))
            return missing;

        var productNumbers = GetGenericProducts(settings);

        if (settings.PaymentFeeProductsEnabled)
        {
            var paymentFeeNumbers = (await settingService.GetAllSettingsAsync())
                .Where(x => x.Name.Contains(EConomicIntegrationDefaults.PaymentFeeProductNumberSetting) &&
                            x.Name != EConomicIntegrationDefaults.PaymentFeeProductNumberSetting)
                .Select(x => x.Value.Trim())
                .Distinct(StringComparer.InvariantCultureIgnoreCase);

            productNumbers = productNumbers.Concat(paymentFeeNumbers.Select(x => (x, string.Empty, false))).ToList();
        }

        var connection = CreateConnection(settings, storeId);

        foreach (var (productNumber, _, _) in productNumbers)
        {
            if (string.IsNullOrWhiteSpace(productNumber))
                continue;

            var result = await ProductExistsAsync(connection, productNumber);

            if (result.ErrorResponse != null && result.Exists == null)
            {
                missing.Add($"{productNumber.Trim()} ({result.ErrorResponse.ErrorReason ?? "request error"})");

                continue;
            }

            if (result.Exists == false)
                missing.Add($"{productNumber.Trim()} (HTTP {result.ErrorResponse?.StatusCode ?? 0})");
        }

        return missing;
    }

    /// <summary>
    /// Returns generic product definitions from nopCommerce settings.
    /// </summary>
    public static IList<(string ProductNumber, string Description, bool VatIncluded)> GetGenericProducts(EConomicIntegrationSettings settings)
    {
        static string orDefault(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        var products = new (string ProductNumber, string Description, bool VatIncluded)[]
        {
            (orDefault(settings.ProductNumberGoods, EConomicIntegrationDefaults.DefaultGoodsProductNumber), EConomicIntegrationDefaults.DefaultGoodsDescription, true),
            (orDefault(settings.ProductNumberGoodsNoVat, EConomicIntegrationDefaults.DefaultGoodsNoVatProductNumber), EConomicIntegrationDefaults.DefaultGoodsNoVatDescription, false),
            (orDefault(settings.ProductNumberShipping, EConomicIntegrationDefaults.DefaultShippingProductNumber), EConomicIntegrationDefaults.DefaultShippingDescription, true),
            (orDefault(settings.ProductNumberPaymentFee, EConomicIntegrationDefaults.DefaultPaymentFeeProductNumber), EConomicIntegrationDefaults.DefaultPaymentFeeDescription, true),
            (orDefault(settings.ProductNumberGiftCard, EConomicIntegrationDefaults.DefaultGiftCardProductNumber), EConomicIntegrationDefaults.DefaultGiftCardDescription, false),
            (orDefault(settings.ProductNumberRounding, EConomicIntegrationDefaults.DefaultRoundingProductNumber), EConomicIntegrationDefaults.DefaultRoundingDescription, false)
        };

        return products
            .GroupBy(x => x.ProductNumber, StringComparer.InvariantCultureIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }
    #endregion
}
