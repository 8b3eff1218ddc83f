/*
 * Admin actions for the e-conomic integration. The order-page buttons each hand one order or
 * refund to an IEConomicService member, turn the returned outcome or message into an admin
 * notification, and redirect back to the order's edit page so the notification shows there. The
 * order-list action queues the ticked orders in one call. The synced-orders and log pages build
 * their search and list models through EConomicModelFactory, and log entries are deleted or
 * cleared through IEConomicLogService. Each public action carries a CheckPermission attribute, and
 * the PDF downloads and synced-orders list ask for the manage-integration permission rather than
 * the export one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Factories;
using MelveVo.Plugin.Misc.EConomicIntegration.Models;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Controllers
{
    /// <summary>
    /// The buttons of the order page and the order list, which hand each request to its
    /// IEConomicService member, and the plug-in's lists of synced orders and of the log.
    /// </summary>
    public class EConomicOrderController : BaseAdminController
    {
        private readonly EConomicModelFactory _modelFactory;
        private readonly IEConomicLogService _logService;
        private readonly IEConomicService _economicService;
        private readonly INotificationService _notificationService;

        public EConomicOrderController(
            EConomicModelFactory modelFactory,
            IEConomicLogService logService,
            IEConomicService economicService,
            INotificationService notificationService)
        {
            _modelFactory = modelFactory;
            _logService = logService;
            _economicService = economicService;
            _notificationService = notificationService;
        }

        /// <summary>
        /// The views live in the plug-in's folder rather than the controller's default view
        /// location, so the full path is built; "List" becomes
        /// "~/Plugins/Misc.EConomicIntegration/Views/EConomicOrder/List.cshtml".
        /// </summary>
        private static string GetViewPath(string viewName) => "~/Plugins/Misc.EConomicIntegration/Views/EConomicOrder/" + viewName + ".cshtml";

        /// <summary>
        /// Redirects by literal admin URL, so an id of 0 produces "/Admin/Order/Edit/0".
        /// </summary>
        private IActionResult RedirectToOrder(int orderId) => Redirect($"/Admin/Order/Edit/{orderId}");

        #region Order page

        [HttpPost]
        [CheckPermission(EConomicDefaults.ExportInvoicesPermission)]
        public async Task<IActionResult> ExportOrder(int orderId)
        {
            // Only the upload result is used; the first tuple element is discarded.
            var (_, result) = await _economicService.ExportOrderManuallyAsync(orderId);

            // Uploaded gives a success notice and AlreadyUploaded or Skipped give warnings; any
            // other outcome falls to the default branch and is shown as an error, with a fixed
            // text when the service gave no ErrorMessage.
            switch (result.Outcome)
            {
                case EConomicUploadResult.UploadOutcome.Uploaded:
                    _notificationService.SuccessNotification($"{result.DocumentName} was created in e-conomic.");
                    break;
                case EConomicUploadResult.UploadOutcome.AlreadyUploaded:
                    _notificationService.WarningNotification($"{result.DocumentName} is already in e-conomic.");
                    break;
                case EConomicUploadResult.UploadOutcome.Skipped:
                    _notificationService.WarningNotification(result.ErrorMessage ?? "The order was skipped.");
                    break;
                default:
                    _notificationService.ErrorNotification(result.ErrorMessage ?? "The export failed - see the plug-in's log.");
                    break;
            }

            // Warnings are shown in addition to the outcome notice, so a successful upload can
            // still raise a warning.
            if (!string.IsNullOrEmpty(result.Warnings))
                _notificationService.WarningNotification(result.Warnings);

            return RedirectToOrder(orderId);
        }

        [HttpPost]
        [CheckPermission(EConomicDefaults.ExportInvoicesPermission)]
        public async Task<IActionResult> RefreshStatus(int orderId)
        {
            // Here a null message means success, an empty string means there was nothing to
            // refresh, and any other text is shown unchanged; record is read with ?. because it
            // may be null.
            var (record, message) = await _economicService.RefreshStatusManuallyAsync(orderId);

            if (message == null)
                _notificationService.SuccessNotification($"Status refreshed: {record?.InvoiceStatus}.");
            else
                _notificationService.ErrorNotification(message != string.Empty ? message : "There is no e-conomic document to refresh.");

            return RedirectToOrder(orderId);
        }

        [HttpPost]
        [CheckPermission(EConomicDefaults.ExportInvoicesPermission)]
        public async Task<IActionResult> SendDocument(int orderId)
        {
            var (_, message) = await _economicService.SendDocumentManuallyAsync(orderId);

            // Unlike RefreshStatus, an empty message counts as success here, and any non-empty
            // text is an error.
            if (string.IsNullOrEmpty(message))
                _notificationService.SuccessNotification("The invoice document was sent.");
            else
                _notificationService.ErrorNotification(message);

            return RedirectToOrder(orderId);
        }

        [HttpPost]
        [CheckPermission(EConomicDefaults.ExportInvoicesPermission)]
        public async Task<IActionResult> SendRefund(int refundId, int orderId)
        {
            var (record, message) = await _economicService.SendRefundManuallyAsync(refundId);

            if (string.IsNullOrEmpty(message))
                _notificationService.SuccessNotification($"Credit note {record?.CreditNoteBookedNumber ?? record?.CreditNoteDraftNumber} was created in e-conomic.");
            else
                _notificationService.ErrorNotification(message);

            // The refund form may post no order id; then the refund record's OrderId is used. For
            // example orderId 0 with record.OrderId 57 redirects to order 57, and with no record
            // either it goes to order 0.
            return RedirectToOrder(orderId > 0 ? orderId : record?.OrderId ?? 0);
        }

        /// <summary>
        /// A plain GET link rather than a posted button. A null PDF means failure: the error, or a
        /// fixed text, is shown and the browser returns to the order; otherwise the bytes are sent
        /// as a download under the file name the service chose.
        /// </summary>
        [CheckPermission(EConomicDefaults.ManageIntegrationPermission)]
        public async Task<IActionResult> InvoicePdf(int orderId)
        {
            var (pdf, fileName, error) = await _economicService.GetInvoicePdfAsync(orderId);
            if (pdf == null)
            {
                _notificationService.ErrorNotification(error ?? "e-conomic did not return a PDF document.");
                return RedirectToOrder(orderId);
            }

            return File(pdf, "application/pdf", fileName);
        }

        /// <summary>
        /// Same flow as InvoicePdf but keyed by refund; orderId is only used as the return target
        /// when no PDF comes back.
        /// </summary>
        [CheckPermission(EConomicDefaults.ManageIntegrationPermission)]
        public async Task<IActionResult> CreditNotePdf(int refundId, int orderId)
        {
            var (pdf, fileName, error) = await _economicService.GetCreditNotePdfAsync(refundId);
            if (pdf == null)
            {
                _notificationService.ErrorNotification(error ?? "e-conomic did not return a PDF document.");
                return RedirectToOrder(orderId);
            }

            return File(pdf, "application/pdf", fileName);
        }

        #endregion

        #region Order list

        [HttpPost]
        [CheckPermission(EConomicDefaults.ExportInvoicesPermission)]
        public async Task<IActionResult> QueueSelected(ICollection<int> selectedIds)
        {
            // A null or empty selection only raises a warning and never reaches the service.
            if (selectedIds == null || !selectedIds.Any())
                _notificationService.WarningNotification("No orders were selected.");
            else
            {
                // Orders are queued with UploadSource.Bulk; the service reports how many were
                // added and how many skipped, and both counts go into one message.
                var (added, skipped) = await _economicService.QueueOrdersAsync(selectedIds.ToList(), UploadSource.Bulk);
                _notificationService.SuccessNotification($"{added} order(s) queued for e-conomic, {skipped} skipped.");
            }

            return Redirect("/Admin/Order/List");
        }

        #endregion

        #region Synced orders

        [CheckPermission(EConomicDefaults.ManageIntegrationPermission)]
        public async Task<IActionResult> List(EConomicOrderSyncSearchModel searchModel)
        {
            // The search model is prepared first and the list is built from that prepared model,
            // so the list sees the defaults the factory fills in.
            searchModel = await _modelFactory.PrepareOrderSyncSearchModelAsync(searchModel);
            ViewData["List"] = await _modelFactory.PrepareOrderSyncListModelAsync(searchModel);

            return View(GetViewPath("List"), searchModel);
        }

        [HttpPost]
        [CheckPermission(EConomicDefaults.ExportInvoicesPermission)]
        public async Task<IActionResult> QueueMissing(EConomicOrderSyncSearchModel searchModel)
        {
            // Both limits take only the picked day's date and convert it to UTC through the
            // factory. The end limit is moved one day later, so picking the same day for both
            // covers that day from its midnight to the next midnight.
            var fromUtc = searchModel.MissingFrom.HasValue ? await _modelFactory.ToUtcAsync(searchModel.MissingFrom.Value.Date) : null;
            var toUtc = searchModel.MissingTo.HasValue ? await _modelFactory.ToUtcAsync(searchModel.MissingTo.Value.Date.AddDays(1)) : null;

            // A StoreId of 0 or less is passed as null. An empty start becomes DateTime.MinValue
            // and an empty end becomes the current UTC time, so leaving both empty searches every
            // order up to now.
            var (added, existing) = await _economicService.QueueMissingOrdersAsync(searchModel.StoreId > 0 ? searchModel.StoreId : null,
                fromUtc ?? DateTime.MinValue, toUtc ?? DateTime.UtcNow);
            _notificationService.SuccessNotification($"{added} missing order(s) queued for e-conomic, {existing} already had a record.");

            // StoreId is passed as a route value so the list reopens filtered to the same store.
            return RedirectToAction("List", new { searchModel.StoreId });
        }

        #endregion

        #region Log

        [CheckPermission(EConomicDefaults.ManageLogsPermission)]
        public async Task<IActionResult> Log(EConomicLogSearchModel searchModel)
        {
            searchModel = await _modelFactory.PrepareLogSearchModelAsync(searchModel);
            ViewData["List"] = await _modelFactory.PrepareLogListModelAsync(searchModel);

            return View(GetViewPath("Log"), searchModel);
        }

        [HttpPost]
        [CheckPermission(EConomicDefaults.ManageLogsPermission)]
        public async Task<IActionResult> LogDelete(int id, string returnUrl)
        {
            // An unknown id deletes nothing and shows no notice, but still redirects.
            var entry = await _logService.GetByIdAsync(id);
            if (entry != null)
            {
                await _logService.DeleteAsync(entry);
                _notificationService.SuccessNotification("The log entry was deleted.");
            }

            // returnUrl is followed only when it is local; any other value, including null, sends
            // the browser to the log page.
            return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl) : RedirectToAction("Log");
        }

        [HttpPost]
        [CheckPermission(EConomicDefaults.ManageLogsPermission)]
        public async Task<IActionResult> LogClear()
        {
            // Removes every log entry in a single service call.
            await _logService.ClearAsync();
            _notificationService.SuccessNotification("The log was cleared.");

            return RedirectToAction("Log");
        }

        #endregion
    }
}
