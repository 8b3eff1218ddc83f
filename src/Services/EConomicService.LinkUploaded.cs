using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// Represents the e-conomic integration service
/// </summary>
public partial class EConomicService : IEConomicService
{
    #region Methods

    /// <summary>
    /// Gets the generic products for invoice lines that are missing in e-conomic
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// The task result contains the list of the missing product numbers
    /// </returns>
    public async Task<IList<string>> GetMissingProductsAsync(EConomicIntegrationSettings settings, int storeId)
    {
        var result = new List<string>();
        if (!IsConnected(settings))
            return result;

        var connection = CreateConnection(settings, storeId);
        foreach (var (productNumber, _, _) in GetGenericProducts(settings))
        {
            var (exists, response) = await ProductExistsAsync(connection, productNumber);
            if (exists == false)
                result.Add(productNumber);

            if (response?.IsConnectionProblem == true)
                break;
        }

        return result;
    }

    /// <summary>
    /// Completes the order upload: saves the upload record, logs the result and adds the order note
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <param name="order">Order</param>
    /// <param name="record">Upload record</param>
    /// <param name="connection">Connection</param>
    /// <param name="draftInvoice">Draft invoice, if any</param>
    /// <param name="booked">Booked invoice, if any</param>
    /// <param name="alreadyExisted">A value indicating whether the invoice has already existed</param>
    /// <param name="error">Error message, if any</param>
    /// <param name="warnings">Warnings</param>
    /// <param name="details">Details</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// The task result contains the result of the operation
    /// </returns>
    protected async Task<EConomicUploadResult> LinkUploadedAsync(EConomicOrderSync record, Order order,
        EConomicIntegrationSettings settings, EConomicConnection connection, EConomicDraftInvoice draftInvoice = null, EConomicBookedInvoice booked = null,
        IList<string> warnings = null, IList<string> details = null, bool alreadyExisted = false, string error = null)
    {
        warnings ??= new List<string>();
        details ??= new List<string>();

        record.Status = EConomicSyncStatus.Uploaded;
        record.AgreementNumber = connection.AgreementNumber;
        record.UploadedOnUtc ??= DateTime.UtcNow;
        record.Attempts = 0;
        record.LastError = string.IsNullOrEmpty(error) ? null : CommonHelper.EnsureMaximumLength(error, 4000);
        record.NextAttemptOnUtc = null;
        record.UncertainSinceUtc = null;

        if (booked != null)
            ApplyBookedInvoice(record, booked, settings);
        else if (draftInvoice != null)
        {
            record.DraftInvoiceNumber = draftInvoice.DraftInvoiceNumber ?? record.DraftInvoiceNumber;
            record.InvoiceStatus = EConomicDefaults.StatusDraft;
            record.InvoiceTotal = draftInvoice.GrossAmount ?? record.InvoiceTotal;
            record.CurrencyCode = draftInvoice.Currency ?? record.CurrencyCode;
            record.CustomerNumber = draftInvoice.Customer?.CustomerNumber ?? record.CustomerNumber;
            record.VatZoneNumber = draftInvoice.Recipient?.VatZone?.VatZoneNumber ?? record.VatZoneNumber;
            record.PaymentStatus = EConomicPaymentStatus.None;
            record.DocumentStatus = EConomicDocumentStatus.None;
        }

        await _orderSyncService.UpdateAsync(record);

        var documentName = GetDocumentName(record);
        var result = new EConomicUploadResult
        {
            Outcome = alreadyExisted ? EConomicUploadResult.UploadOutcome.AlreadyUploaded : EConomicUploadResult.UploadOutcome.Uploaded,
            DraftInvoiceNumber = record.DraftInvoiceNumber,
            BookedInvoiceNumber = record.BookedInvoiceNumber,
            DocumentName = documentName,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.InvoiceTotal,
            ErrorMessage = error,
            FailedStep = EConomicLogType.OrderUpload,
            Warnings = warnings.Any() ? string.Join(Environment.NewLine, warnings) : null,
        };

        var message = alreadyExisted
                ? $"Order {order.CustomOrderNumber} has already been uploaded to e-conomic - Document: {documentName}. "
                : $"Order {order.CustomOrderNumber} has been uploaded to e-conomic - Document: {documentName}, Status: {record.InvoiceStatus}, Total: {record.InvoiceTotal:F}, Currency: {record.CurrencyCode}, VAT Zone: {record.VatZoneNumber}. ";
        if (!string.IsNullOrEmpty(error))
            message = $"{message}{Environment.NewLine}{error}";
        message = message.TrimEnd('.');

        await _logService.LogAsync(settings, order.StoreId,
            EConomicLogType.OrderUpload,
            !string.IsNullOrEmpty(error) ? EConomicLogLevel.Error : (warnings.Any() || alreadyExisted) ? EConomicLogLevel.Warning : EConomicLogLevel.Success,
            $"{message}{(warnings.Any() ? $"{Environment.NewLine}{string.Join(", ", warnings)}" : "Successfully uploaded.")}",
            string.Join($"{Environment.NewLine}{Environment.NewLine}", details.Where(item => !string.IsNullOrEmpty(item))), order.Id, null);

        await AddOrderNoteAsync(order.Id, $"Order has been uploaded to e-conomic as {documentName} draft invoice, Status: {record.InvoiceStatus}, Total: {record.InvoiceTotal:F}, Currency: {record.CurrencyCode}. {(string.IsNullOrEmpty(error) ? string.Empty : $", {error}")}");

        if (record.BookedInvoiceNumber.HasValue)
            await RequeueSkippedRefundsAsync(order.Id);

        if (order.OrderStatus == OrderStatus.Cancelled)
            await HandleOrderCancelledAsync(order);

        return result;
    }

    /// <summary>
    /// Gets a value indicating whether the product exists in e-conomic
    /// </summary>
    /// <param name="connection">Connection</param>
    /// <param name="productNumber">Product number</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// The task result contains true if the product exists, false if not found; otherwise null, and the API response
    /// </returns>
    protected async Task<(bool?, EConomicResponse<EConomicProduct>)> ProductExistsAsync(EConomicConnection connection, string productNumber)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(EConomicCacheKeys.ProductNumberCacheKey,
            EConomicHttpClient.GetAgreementKey(connection), productNumber.Trim().ToLowerInvariant());
        cacheKey.CacheTime = 60;

        if (await _staticCacheManager.GetAsync(cacheKey, default(string)) == "exists")
            return (true, null);

        var response = await _apiClient.GetProductAsync(connection, productNumber);
        if (response.IsSuccess && response.Data != null)
        {
            await _staticCacheManager.SetAsync(cacheKey, "exists");
            return (true, response);
        }

        bool? exists = response.IsNotFound ? false : null;
        return (exists, response);
    }

    #endregion
}
