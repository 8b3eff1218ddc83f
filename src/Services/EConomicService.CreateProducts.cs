/*
 * Creates the generic products that e-conomic does not have yet and counts them as created,
 * existing or failed. When shared customer mode is set, it then checks the shared customer, or
 * creates it. For each product, an existence check decides whether to skip it, count a failure or
 * post a new product, and a connection problem from either call ends the loop early.
 * GetBookedInvoicePdfAsync builds an agreement-scoped file path with GetPdfFileName and
 * GetPdfPath, reads that file before downloading, and writes any download back. FailDocumentAsync
 * leaves attempt counting to RegisterFailedAttempt and then saves the resulting document status.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// e-conomic service
/// </summary>
public partial class EConomicService : IEConomicService
{
    #region Methods

    /// <summary>
    /// Creates the generic products that are missing in e-conomic and checks the shared customer
    /// when the shared customer mode is used.
    /// </summary>
    public virtual async Task<(int Created, int Existing, int Failed, string Details)> CreateMissingProductsAsync(int storeScope)
    {
        // Settings are loaded for the given store scope, so that store's overrides apply to the
        // credentials, groups and customer mode used below.
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);
        // Without a connection, zero counts are returned and e-conomic is never called.
        if (!IsConnected(settings))
            return (0, 0, 0, "");

        var connection = CreateConnection(settings, storeScope);
        // A demo connection returns zero counts with null details, so nothing is created against a
        // demo agreement.
        if (connection.IsDemo)
            return (0, 0, 0, null);

        // The lists are fetched once and reused to resolve the VAT group and the unit, and again
        // when the shared customer is created.
        var lists = await GetListsAsync(settings, storeScope);
        var vatGroup = EConomicInvoiceBuilder.ResolveVatProductGroupNumber(settings, lists);
        // The no-VAT group is taken straight from settings; a value of zero or less later makes
        // each product that needs it count as failed.
        var noVatGroup = settings.ProductGroupNumberNoVat;
        // A unit number of zero or less means products are created without a unit reference.
        var unitNumber = EConomicInvoiceBuilder.ResolveUnitNumber(settings, lists);
        var language = settings.DocumentLanguage == DocumentLanguage.English ? "" : "";

        var created = 0;
        var existing = 0;
        var failed = 0;
        var details = new List<string>();

        // Each tuple gives the product number, the text key for its name, and whether the VAT
        // group or the no-VAT group applies.
        foreach (var (productNumber, nameKey, isVatGroup) in GetGenericProducts(settings))
        {
            // The existence result has three states: true means skip, null means the check itself
            // failed, and false means create the product.
            var (exists, existsResponse) = await ProductExistsAsync(connection, productNumber);
            if (exists == true)
            {
                existing++;
                continue;
            }

            if (!exists.HasValue)
            {
                failed++;
                details.Add(productNumber + "" + existsResponse?.Error);
                // A connection problem ends the whole loop, so the remaining products are neither
                // tried nor counted in any total.
                if (existsResponse?.IsConnectionProblem == true)
                    break;

                continue;
            }

            var group = isVatGroup ? vatGroup : noVatGroup;
            // Example: a product with isVatGroup false and ProductGroupNumberNoVat set to 0 is
            // counted as failed and no create call is made.
            if (group <= 0)
            {
                failed++;
                details.Add(productNumber + "" + (isVatGroup ? "" : "") + "");
                continue;
            }

            var product = new EConomicProduct
            {
                ProductNumber = productNumber,
                Name = EConomicDocumentTexts.Get(language, nameKey),
                ProductGroup = new EConomicProductGroupReference { ProductGroupNumber = group },
                Unit = unitNumber <= 0 ? null : new EConomicUnitReference { UnitNumber = unitNumber }
            };

            // The idempotency key is built from the store scope.
            var createResponse = await _apiClient.CreateProductAsync(connection, product, NewIdempotencyKey("", storeScope));
            if (createResponse.IsSuccess)
            {
                created++;
                // The product number is recorded as existing for this connection right after a
                // successful create.
                await SetProductExistsAsync(connection, productNumber);
                await _logService.LogAsync(settings, storeScope, EConomicLogType.Product, EConomicLogLevel.Success,
                    "" + productNumber + "" + product.Name + "" + group.ToString(CultureInfo.InvariantCulture) + "",
                    createResponse.FormatDetails(), 0, productNumber);
            }
            else
            {
                failed++;
                details.Add(productNumber + "" + createResponse.Error);
                await _logService.LogAsync(settings, storeScope, EConomicLogType.Product, EConomicLogLevel.Error,
                    "" + productNumber + "" + createResponse.Error, createResponse.FormatDetails(), 0, productNumber);
                // The failure is logged before the check, so a connection problem is recorded and
                // then stops the loop, as in the existence check.
                if (createResponse.IsConnectionProblem)
                    break;
            }
        }

        if (settings.CustomerMode == CustomerMode.SharedCustomer)
        {
            // With no shared customer number configured, one is created, and details receives
            // either the error or the new customer number.
            if (settings.SharedCustomerNumber <= 0)
            {
                var (customerNumber, customerResponse) = await CreateSharedCustomerAsync(settings, storeScope, connection, lists, storeScope);
                details.Add(customerNumber <= 0
                    ? "" + customerResponse?.Error
                    : "" + customerNumber.ToString(CultureInfo.InvariantCulture) + "");
            }
            else if ((await _apiClient.GetCustomerAsync(connection, settings.SharedCustomerNumber)).IsNotFound)
            {
                // A configured shared customer that e-conomic reports as not found is only noted
                // in details; it is not recreated here.
                details.Add("" + settings.SharedCustomerNumber.ToString(CultureInfo.InvariantCulture) + "");
            }
        }

        // Because the loop can break early, created plus existing plus failed can be lower than
        // the number of generic products.
        return (created, existing, failed, string.Join("", details));
    }

    /// <summary>
    /// Removes the cached e-conomic data
    /// </summary>
    public virtual async Task ClearCacheAsync()
    {
        // Removes the static cache entries under the given prefix; DisconnectAsync calls this
        // after a connection is removed.
        await _staticCacheManager.RemoveByPrefixAsync("");
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Builds the standard filename used for cached e-conomic PDFs.
    /// </summary>
    protected static string GetPdfFileName(string prefix, int number)
    {
        // Example: prefix "Invoice" and number 1234 give "Invoice_1234.pdf"; the invariant culture
        // keeps the digits free of culture-specific formatting.
        return $"{prefix}_{number.ToString(CultureInfo.InvariantCulture)}.pdf";
    }

    /// <summary>
    /// Resolves an agreement/document-specific PDF path and creates the storage folder when needed.
    /// Agreement scoping keeps several independent e-conomic accounts from sharing booked-document
    /// numbers and accidentally overwriting one another.
    /// </summary>
    protected virtual string GetPdfPath(int agreementNumber, int number, string fileName)
    {
        // The folder is created on demand, so the first write to a fresh install does not fail.
        var folder = _fileProvider.MapPath(EConomicDefaults.DocumentsFolder);
        if (!_fileProvider.DirectoryExists(folder))
            _fileProvider.CreateDirectory(folder);

        // Example: agreement 5, number 1234 and file name Invoice_1234.pdf give
        // "5_1234_Invoice_1234.pdf" inside the documents folder, so equal document numbers on
        // different agreements map to different files.
        return _fileProvider.Combine(folder,
            $"{agreementNumber.ToString(CultureInfo.InvariantCulture)}_{number.ToString(CultureInfo.InvariantCulture)}_{fileName}");
    }

    /// <summary>
    /// Returns the PDF bytes for the booked invoice saved on a sync row. A local copy is read when it
    /// exists; otherwise the PDF is downloaded from e-conomic and saved locally.
    /// </summary>
    protected virtual async Task<(byte[] Content, string Path, string FileName, string Error, bool Temporary, DateTime? RetryAtUtc)> GetBookedInvoicePdfAsync(
        EConomicOrderSync record, EConomicConnection connection)
    {
        // The caller must make sure the record has a booked invoice number; on a null value, Value
        // throws InvalidOperationException.
        var number = record.BookedInvoiceNumber!.Value;
        var fileName = GetPdfFileName("Invoice", number);
        var path = GetPdfPath(record.AgreementNumber, number, fileName);

        // Any existing local copy is returned as is, without comparing it with what e-conomic
        // currently holds.
        if (_fileProvider.FileExists(path))
        {
            var cached = await _fileProvider.ReadAllBytesAsync(path);
            return (cached, path, fileName, null, false, null);
        }

        var download = await _apiClient.DownloadBookedInvoicePdfAsync(connection, number);
        var result = download.Result;
        var content = download.Content;

        // A missing or zero-length body counts as a failure even when the call succeeded;
        // Temporary carries the connection-problem flag and RetryAtUtc is passed through so the
        // caller can postpone.
        if (!result.IsSuccess || content is null || content.Length == 0)
            return (null, null, fileName, result.Error ?? "No PDF was returned.", result.IsConnectionProblem, result.RetryAtUtc);

        // The download is saved before returning, so later requests for the same invoice read it
        // from disk.
        await _fileProvider.WriteAllBytesAsync(path, content);
        return (content, path, fileName, null, false, null);
    }

    /// <summary>
    /// Records a failed attempt for a sync document, sets it to Error when the failure is permanent
    /// or back to Pending otherwise, and logs the failure.
    /// </summary>
    protected virtual async Task FailDocumentAsync(EConomicOrderSync record, Order order, EConomicIntegrationSettings settings,
        string error, string details = null, bool retryable = true)
    {
        // A blank error is replaced so the attempt record and the log always carry some text.
        if (string.IsNullOrWhiteSpace(error))
            error = "Unknown error.";

        // Clamping to at least 1 keeps the log message from reading "of 0" when the setting is
        // zero or negative.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var permanent = RegisterFailedAttempt(record, settings, error, retryable);

        // A permanent failure sets Abandoned; otherwise the row goes back to Pending so a later
        // run picks it up again.
        record.DocumentStatus = permanent ? EConomicDocumentStatus.Abandoned : EConomicDocumentStatus.Pending;
        await _orderSyncService.UpdateAsync(record);
        // The log entry is written at Warning level whether or not the failure was permanent.
        await _logService.LogAsync(settings, record.StoreId, EConomicLogType.Document, EConomicLogLevel.Warning,
            $"Booked invoice {record.BookedInvoiceNumber} for order {GetOrderNumber(order, record)} failed, attempt {record.Attempts} of {maxAttempts}: {error}",
            details, record.OrderId, null);
    }

    #endregion
}
