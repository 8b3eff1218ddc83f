/*
 * Delivers booked invoices to customers and serves invoice and credit note PDFs. SendDocumentAsync
 * checks the sync row and the order, decides whether to e-mail the invoice, attach it to the
 * order, or both, and fetches the PDF through the local file cache. It then attaches the PDF as an
 * order-note download, queues the e-mail and sets the document status, or records a failed attempt
 * through FailDocumentAsync. GetInvoicePdfAsync and GetCreditNotePdfAsync refuse when the stored
 * agreement differs from the current one. They serve booked documents from the agreement-scoped
 * cache or download and store them, while drafts are downloaded on every call and not stored.
 * Small helpers build display names and retry times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Core.Http;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public partial class EConomicService : IEConomicService
    {
        protected virtual async Task<(bool HasDocument, bool Temporary, string Error)> SendDocumentAsync(
            EConomicOrderSync record,
            Order order,
            EConomicIntegrationSettings settings,
            EConomicConnection connection,
            bool manual)
        {
            // The order is loaded by id when the caller did not pass one.
            if (order == null)
                order = await _orderService.GetOrderByIdAsync(record.OrderId);

            // A missing or deleted order marks the row Skipped, so it is not picked up again.
            if (order == null || order.Deleted)
            {
                record.DocumentStatus = EConomicDocumentStatus.Skipped;
                await _orderSyncService.UpdateAsync(record);
                return (false, false, "Order does not exist anymore.");
            }

            // Without a booked number the row stays Pending, so a later run can send it once the
            // invoice is booked.
            if (!record.BookedInvoiceNumber.HasValue)
            {
                record.DocumentStatus = EConomicDocumentStatus.Pending;
                await _orderSyncService.UpdateAsync(record);
                return (false, false, "Invoice is not booked yet.");
            }

            // Automatic runs skip voided, cancelled and refunded orders; a manual send bypasses
            // this check.
            if (!manual && (record.Status == EConomicSyncStatus.Voided
                || order.OrderStatus == OrderStatus.Cancelled
                || order.PaymentStatus == PaymentStatus.Voided
                || order.PaymentStatus == PaymentStatus.Refunded))
            {
                record.DocumentStatus = EConomicDocumentStatus.Skipped;
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);
                await _logService.LogAsync(settings, record.StoreId, EConomicLogType.Document, EConomicLogLevel.Warning,
                    $"Invoice #{record.BookedInvoiceNumber} for order #{order.CustomOrderNumber} skipped because the order is no longer active.",
                    orderId: order.Id);
                return (false, false, null);
            }

            // A manual send always e-mails; the note is added only once, because an OrderNoteId of
            // 0 means no note has been attached yet.
            var sendEmail = manual || settings.SendInvoiceEmail;
            var addNote = settings.AddInvoiceToOrderNotes && record.OrderNoteId == 0;
            // With neither action needed, the status is set to None and no PDF is fetched.
            if (!sendEmail && !addNote)
            {
                record.DocumentStatus = EConomicDocumentStatus.None;
                await _orderSyncService.UpdateAsync(record);
                return (false, false, null);
            }

            var pdf = await GetBookedInvoicePdfAsync(record, connection);
            if (pdf.Content == null)
            {
                // A temporary failure only moves NextAttemptOnUtc; no attempt is counted and the
                // status is unchanged.
                if (pdf.Temporary)
                {
                    record.NextAttemptOnUtc = GetPostponeUntilUtc(pdf.RetryAtUtc);
                    await _orderSyncService.UpdateAsync(record);
                    return (false, true, pdf.Error);
                }

                // A failure that is not temporary counts as an attempt through FailDocumentAsync.
                await FailDocumentAsync(record, order, settings, "Could not download booked invoice PDF: " + pdf.Error, retryable: true);
                return (false, false, pdf.Error);
            }

            var messages = new List<string>();

            if (addNote)
            {
                // The PDF is stored as a binary download, with its file name saved without the
                // extension.
                var download = new Nop.Core.Domain.Media.Download
                {
                    DownloadGuid = Guid.NewGuid(),
                    UseDownloadUrl = false,
                    DownloadUrl = string.Empty,
                    DownloadBinary = pdf.Content,
                    ContentType = MimeTypes.ApplicationPdf,
                    Filename = Path.GetFileNameWithoutExtension(pdf.FileName),
                    Extension = ".pdf",
                    IsNew = true
                };

                await _downloadService.InsertDownloadAsync(download);

                var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
                // isDk is true when the customer language culture starts with "da", ignoring case;
                // a missing language or culture gives false.
                var isDk = language?.LanguageCulture?.StartsWith("da", StringComparison.InvariantCultureIgnoreCase) ?? false;

                var noteLanguage = isDk ? "da" : "dk";

                // The note id is saved at once, so if the e-mail then fails and the send is
                // retried, no second copy is attached.
                record.OrderNoteId = await AddOrderNoteAsync(order.Id, EConomicDocumentTexts.Format(noteLanguage, "AttachedToOrder", record.BookedInvoiceNumber), true, download.Id);
                await _orderSyncService.UpdateAsync(record);
                messages.Add("attached to order");
            }

            // The default tuple stands for no e-mail error.
            var emailResult = (Error: (string)null, Retryable: false);
            if (sendEmail)
            {
                emailResult = await QueueInvoiceEmailAsync(order, record, pdf.Path, pdf.FileName);
                // Only a successful e-mail is added to the messages.
                if (string.IsNullOrEmpty(emailResult.Error))
                    messages.Add("e-mailed to customer");
            }

            // The success log and order note list only what succeeded, and they are written even
            // when the e-mail failed afterwards.
            if (messages.Any())
            {
                record.DocumentSentOnUtc = DateTime.UtcNow;
                await _logService.LogAsync(settings, record.StoreId, EConomicLogType.Document, EConomicLogLevel.Success,
                    $"Invoice #{record.BookedInvoiceNumber} for order #{order.CustomOrderNumber} was {string.Join(" and ", messages)}.", orderId: order.Id);
                await AddOrderNoteAsync(order.Id, $"Invoice #{record.BookedInvoiceNumber} was {string.Join(" and ", messages)}.");
            }

            if (!string.IsNullOrEmpty(emailResult.Error))
            {
                // If the PDF was attached but the e-mail failed, HasDocument is true while the
                // attempt is still recorded as failed.
                await FailDocumentAsync(record, order, settings, "Document email failed: " + emailResult.Error, retryable: emailResult.Retryable);
                return (messages.Any(), false, emailResult.Error);
            }

            // Full success resets the attempt counter and clears any scheduled retry.
            record.DocumentStatus = EConomicDocumentStatus.Sent;
            record.Attempts = 0;
            record.NextAttemptOnUtc = null;
            await _orderSyncService.UpdateAsync(record);
            return (messages.Any(), false, null);
        }

        public virtual async Task<(byte[] Pdf, string FileName, string Error)> GetInvoicePdfAsync(int orderId)
        {
            var record = await _orderSyncService.GetByOrderIdAsync(orderId);

            // Refuses a missing row, a row without a document, or a row whose invoice status is
            // booked but has no booked number.
            if (record == null || !record.HasDocument || (!record.BookedInvoiceNumber.HasValue && record.InvoiceStatus == EConomicDefaults.StatusBooked))
                return (null, null, "Invoice is not available in e-conomic.");

            var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(record.StoreId);
            if (!IsConnected(settings))
                return (null, null, "e-conomic is not configured.");

            var connection = CreateConnection(settings, record.StoreId);

            // The check applies only when both agreement numbers are known (greater than 0), so a
            // document number is never looked up under a different agreement.
            if (record.AgreementNumber > 0 && connection.AgreementNumber > 0 && record.AgreementNumber != connection.AgreementNumber)
                return (null, null, $"e-conomic agreement #{record.AgreementNumber} does not match current agreement #{connection.AgreementNumber}.");

            if (record.BookedInvoiceNumber.HasValue)
            {
                var booked = await GetBookedInvoicePdfAsync(record, connection);
                return (booked.Content, booked.FileName, booked.Error);
            }

            // Drafts are downloaded on each call and never written to disk; a null draft number
            // makes Value throw InvalidOperationException.
            var (apiResult, content, _) = await _apiClient.DownloadDraftInvoicePdfAsync(connection, record.DraftInvoiceNumber.Value);
            if (!apiResult.IsSuccess || content == null || content.Length == 0)
                return (null, null, apiResult.Error ?? "e-conomic did not return a PDF document.");

            return (content, GetPdfFileName("Invoice", record.DraftInvoiceNumber.Value), null);
        }

        public virtual async Task<(byte[] Pdf, string FileName, string Error)> GetCreditNotePdfAsync(int refundId)
        {
            var refund = await _orderSyncService.GetRefundByIdAsync(refundId);

            if (refund == null || !refund.HasCreditNote)
                return (null, null, "Credit note is not available in e-conomic.");

            var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(refund.StoreId);
            if (!IsConnected(settings))
                return (null, null, "e-conomic is not configured.");

            var connection = CreateConnection(settings, refund.StoreId);

            if (refund.AgreementNumber > 0 && connection.AgreementNumber > 0 && refund.AgreementNumber != connection.AgreementNumber)
                return (null, null, $"e-conomic agreement #{refund.AgreementNumber} does not match current agreement #{connection.AgreementNumber}.");

            // Booked credit notes use the booked-invoice download and the same agreement-scoped
            // cache, under the "CreditNote" prefix.
            if (refund.CreditNoteBookedNumber.HasValue)
            {
                var bookedNumber = refund.CreditNoteBookedNumber.Value;
                var fileName = GetPdfFileName("CreditNote", bookedNumber);
                var path = GetPdfPath(refund.AgreementNumber, bookedNumber, fileName);

                if (_fileProvider.FileExists(path))
                {
                    var fileContent = await _fileProvider.ReadAllBytesAsync(path);
                    return (fileContent, fileName, null);
                }

                var (bookedResult, content, _) = await _apiClient.DownloadBookedInvoicePdfAsync(connection, bookedNumber);
                if (!bookedResult.IsSuccess || content == null || content.Length == 0)
                    return (null, null, bookedResult.Error ?? "e-conomic did not return a credit note PDF document.");

                await _fileProvider.WriteAllBytesAsync(path, content);
                return (content, fileName, null);
            }

            var (draftResult, draftContent, _) = await _apiClient.DownloadDraftInvoicePdfAsync(connection, refund.CreditNoteDraftNumber.Value);
            if (!draftResult.IsSuccess || draftContent == null || draftContent.Length == 0)
                return (null, null, draftResult.Error ?? "e-conomic did not return a credit note PDF document.");

            return (draftContent, GetPdfFileName("CreditNote", refund.CreditNoteDraftNumber.Value), null);
        }

        #region Utilities

        protected static string GetOrderNumber(Order order, EConomicOrderSync record)
        {
            // Example: with no order and OrderId 42, the result is "#42".
            return order?.CustomOrderNumber ?? $"#{record?.OrderId}";
        }

        protected static string GetDocumentName(EConomicOrderSync record)
        {
            // A booked number is preferred over a draft number, and plain "invoice" is the
            // fallback when there is neither.
            return record.BookedInvoiceNumber.HasValue
                ? $"invoice #{record.BookedInvoiceNumber}"
                : record.DraftInvoiceNumber.HasValue
                    ? $"draft #{record.DraftInvoiceNumber}"
                    : "invoice";
        }

        protected static DateTime GetPostponeUntilUtc(DateTime? retryAtUtc)
        {
            // Example: a retry time five minutes ahead gives six minutes ahead; a null or past
            // value gives thirty minutes from now.
            return retryAtUtc.HasValue && retryAtUtc.Value > DateTime.UtcNow
                ? retryAtUtc.Value.AddMinutes(1)
                : DateTime.UtcNow.AddMinutes(30);
        }

        protected static bool IsShipped(Order order)
        {
            // Both Shipped and Delivered count as shipped.
            return order.ShippingStatus == ShippingStatus.Shipped || order.ShippingStatus == ShippingStatus.Delivered;
        }

        #endregion
    }
}
