/*
 * Helpers for the order upload: they decide whether an order may be exported at all, count a
 * failed attempt and schedule the next one, build fixed results, and resolve the invoice layout
 * and product numbers against eConomic. The static helpers work only on the order, settings and
 * sync record they are given. The layout and product helpers call the API client and keep their
 * answers in the static cache, so repeated uploads for the same agreement and customer skip the
 * lookup. ResolveProductsAsync changes the draft in place, so it must run before the draft invoice
 * is sent.
 */
using Newtonsoft.Json.Linq;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure.Cache;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public partial class EConomicService : IEConomicService
{
    #region Utilities

    /// <summary>
    /// Returns null when the order may be exported, otherwise a reason text. The checks run from
    /// hardest to softest, and the first one that matches wins: a deleted, cancelled, voided or
    /// refunded order blocks every source. Only automatic sources also face the payment-method
    /// exclusion, the zero-total rule and the export trigger.
    /// </summary>
    protected static string GetExportBlocker(Order order, EConomicIntegrationSettings settings, UploadSource source)
    {
        if (order == null || order.Deleted)
            return "This order has been deleted.";

        if (order.OrderStatus == OrderStatus.Cancelled)
            return $"Order {order.CustomOrderNumber} is cancelled.";

        if (order.PaymentStatus == PaymentStatus.Voided)
            return $"Order {order.CustomOrderNumber} is voided.";

        if (order.PaymentStatus == PaymentStatus.Refunded)
            return $"Order {order.CustomOrderNumber} is refunded.";

        // A manual or bulk upload bypasses the excluded payment methods, the zero-total setting
        // and the trigger, so an admin can push an order that the scheduled export would hold
        // back.
        if (source is UploadSource.Manual or UploadSource.Bulk)
            return null;

        // The setting is a comma list, so ", A , ,B" yields ["A", "B"]. A null setting yields an
        // empty array and excludes nothing. Names are matched without regard to case.
        var excludedMethods = (settings.ExcludedPaymentMethods ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (!string.IsNullOrWhiteSpace(order.PaymentMethodSystemName)
            && excludedMethods.Contains(order.PaymentMethodSystemName, StringComparer.InvariantCultureIgnoreCase))
        {
            return $"Payment method {order.PaymentMethodSystemName} is excluded.";
        }

        if (settings.SkipZeroTotalOrders && order.OrderTotal == decimal.Zero)
            return "Order total is zero.";

        // The order must have reached the configured trigger. For example, with OrderPaid and a
        // pending payment the reason reads "Order 1001 is Pending." Any other trigger value lets
        // the order through.
        return settings.ExportTrigger switch
        {
            ExportTrigger.OrderPaid when !EConomicInvoiceBuilder.IsPaid(order) => $"Order {order.CustomOrderNumber} is {order.PaymentStatus}.",
            ExportTrigger.OrderShipped when !IsShipped(order) => $"Order {order.CustomOrderNumber} is {order.ShippingStatus}.",
            ExportTrigger.OrderCompleted when order.OrderStatus != OrderStatus.Complete => $"Order {order.CustomOrderNumber} is {order.OrderStatus}.",
            _ => null
        };
    }

    /// <summary>
    /// Returns true when the failure is final, that is not retryable or out of attempts, and false
    /// when a retry time was set. The caller persists the record.
    /// </summary>
    protected static bool RegisterFailedAttempt(EConomicOrderSync record, EConomicIntegrationSettings settings, string error, bool retryable)
    {
        // A setting of 0 or less counts as 1, so the first failure is already final.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        record.Attempts++;
        record.LastError = Nop.Core.CommonHelper.EnsureMaximumLength(error, 4000);

        if (!retryable || record.Attempts >= maxAttempts)
        {
            record.NextAttemptOnUtc = null;
            return true;
        }

        var delays = EConomicDefaults.RetryDelays;
        // The attempt count picks the delay, capped at the last entry. With three delays, attempt
        // 1 waits delays[0], attempt 2 waits delays[1], and attempt 3 and every later one wait
        // delays[2].
        record.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(record.Attempts, delays.Length) - 1]);
        return false;
    }

    protected static EConomicUploadResult GetExistingResult(EConomicOrderSync record)
    {
        return new EConomicUploadResult
        {
            Outcome = EConomicUploadResult.UploadOutcome.AlreadyUploaded,
            DraftInvoiceNumber = record.DraftInvoiceNumber,
            BookedInvoiceNumber = record.BookedInvoiceNumber,
            DocumentName = GetDocumentName(record),
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.InvoiceTotal
        };
    }

    protected static EConomicUploadResult ErrorResult(string message)
    {
        return new EConomicUploadResult
        {
            Outcome = EConomicUploadResult.UploadOutcome.Failed,
            ErrorMessage = message,
            Retryable = false
        };
    }

    protected static string GetDemoMessage()
    {
        return "The plugin is running in a restricted demo mode. Logs and invoices in this store are visible, " +
               "but external eCONOMIC export operations are blocked.";
    }

    /// <summary>
    /// Looks up the customer's layout number in eConomic and caches it per agreement and customer.
    /// The result is 0 when none is known.
    /// </summary>
    protected virtual async Task<int> GetCustomerLayoutNumberAsync(EConomicConnection connection, int customerNumber)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(
            EConomicCacheKeys.CustomerLayoutCacheKey,
            EConomicHttpClient.GetAgreementKey(connection),
            customerNumber);

        key.CacheTime = 60;

        var cachedLayout = await _staticCacheManager.GetAsync<string>(key);
        // The value is stored as a string, so a cache miss (null) fails the parse while a cached
        // "0" is returned as 0 without another request.
        if (int.TryParse(cachedLayout, out var layoutNumber))
            return layoutNumber;

        var response = await _apiClient.GetCustomerAsync(connection, customerNumber);
        // A failed request returns 0 without caching anything, so the next upload asks again.
        if (!response.IsSuccess)
            return 0;

        layoutNumber = response.Data?.Layout?.LayoutNumber ?? 0;
        await _staticCacheManager.SetAsync(key, layoutNumber.ToString());
        return layoutNumber;
    }

    protected virtual async Task ResolveProductsAsync(EConomicInvoiceDraft draft, EConomicIntegrationSettings settings, EConomicConnection connection, Order order)
    {
        // Group products may always be created. The order's own product candidates are created
        // only in MatchAndCreate mode; otherwise they are only matched.
        var candidates = draft.GroupProducts
            .Select(candidate => (Candidate: candidate, Create: true))
            .Concat(draft.ProductCandidates.Select(candidate => (Candidate: candidate, Create: settings.ProductMode == ProductMode.MatchAndCreate)))
            .ToList();

        foreach (var item in candidates)
        {
            var candidate = item.Candidate;
            var create = item.Create;

            var sku = candidate.ProductNumber;
            var (exists, productResponse) = await ProductExistsAsync(connection, sku);

            // A null means existence could not be checked. The fallback number is used and nothing
            // is created.
            if (exists is null)
            {
                draft.Warnings.Add($"The plugin could not verify eCONOMIC product {sku}; using product {candidate.FallbackProductNumber} instead. Error: {productResponse?.Error}");
                sku = candidate.FallbackProductNumber;
            }
            else if (exists == false)
            {
                // Creation needs a product group. Without one, the warning below tells the user to
                // enter it.
                if (create && candidate.ProductGroupNumber > 0)
                {
                    var createResponse = await _apiClient.CreateProductAsync(connection, new EConomicProduct
                    {
                        ProductNumber = candidate.ProductNumber,
                        Name = string.IsNullOrWhiteSpace(candidate.Name) ? candidate.ProductNumber : candidate.Name,
                        Description = candidate.Description,
                        SalesPrice = candidate.SalesPrice,
                        BarCode = candidate.BarCode,
                        ProductGroup = new EConomicProductGroupReference { ProductGroupNumber = candidate.ProductGroupNumber },
                        Unit = candidate.UnitNumber > 0 ? new EConomicUnitReference { UnitNumber = candidate.UnitNumber } : null
                    }, NewIdempotencyKey("product", order.Id));

                    if (createResponse.IsSuccess)
                    {
                        await SetProductExistsAsync(connection, candidate.ProductNumber);
                        await _logService.LogAsync(settings, order.StoreId, EConomicLogType.Product, EConomicLogLevel.Success,
                            $"Product {candidate.ProductNumber} was created in eCONOMIC automatically. Order: {order.CustomOrderNumber}, product group: {candidate.ProductGroupNumber}.", createResponse.FormatDetails(),
                            order.Id, candidate.ProductNumber);
                    }
                    else
                    {
                        draft.Warnings.Add($"The plugin could not create eCONOMIC product {candidate.ProductNumber}; using product {candidate.FallbackProductNumber} instead. Error: {createResponse.Error}");
                        await _logService.LogAsync(settings, order.StoreId, EConomicLogType.Product, EConomicLogLevel.Warning,
                            $"Product {candidate.ProductNumber} could not be created in eCONOMIC. Order: {order.CustomOrderNumber}. Error: {createResponse.Error}", createResponse.FormatDetails(),
                            order.Id, candidate.ProductNumber);
                        // A failed creation keeps the invoice going with the fallback product
                        // instead of failing the upload.
                        sku = candidate.FallbackProductNumber;
                    }
                }
                else
                {
                    draft.Warnings.Add(create
                        ? $"eCONOMIC product {candidate.ProductNumber} does not exist; using product {candidate.FallbackProductNumber} instead. Enter Product Group Number to create products automatically."
                        : $"eCONOMIC product {candidate.ProductNumber} does not exist; using product {candidate.FallbackProductNumber} instead.");
                    sku = candidate.FallbackProductNumber;
                }
            }

            // Every line of the candidate gets the resolved number: the candidate's own number
            // when it exists or was just created, otherwise the fallback.
            foreach (var line in candidate.Lines)
                line.Product = new EConomicProductReference { ProductNumber = sku };
        }
    }
    #endregion
}
