/*
 * Builds admin view models from the plug-in's sync records, refunds and log entries: ids become
 * localized enum names, UTC dates become the user's time, and amounts become text. E-conomic links
 * and PDF flags are derived from which document numbers exist. The list methods query one page of
 * records, load the related orders (and refunds) in one call each, and hand a per-row projection
 * to the grid helper. The search methods fill the drop-downs, each starting with a localized "any"
 * item whose value 0 the list methods read as no filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Models;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Factories
{
    /// <summary>
    /// Prepares the models of the order page's e-conomic block and of the plug-in's lists of synced
    /// orders and log entries.
    /// </summary>
    public class EConomicModelFactory
    {
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly IEConomicLogService _logService;
        private readonly IEConomicOrderSyncService _orderSyncService;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderService _orderService;
        private readonly IStoreService _storeService;

        public EConomicModelFactory(
            IDateTimeHelper dateTimeHelper,
            IEConomicLogService logService,
            IEConomicOrderSyncService orderSyncService,
            ILocalizationService localizationService,
            IOrderService orderService,
            IStoreService storeService)
        {
            _dateTimeHelper = dateTimeHelper;
            _logService = logService;
            _orderSyncService = orderSyncService;
            _localizationService = localizationService;
            _orderService = orderService;
            _storeService = storeService;
        }

        /// <summary>
        /// Prepares the model of one order's sync record. The refunds give the summary only; the
        /// caller adds their rows, each with its own send flag.
        /// </summary>
        public virtual async Task<EConomicOrderSyncModel> PrepareSyncModelAsync(EConomicOrderSync record, Order order, string storeName, IList<EConomicRefundSync> refunds)
        {
            // The e-conomic currency is preferred and the shop's currency code is the fallback;
            // when both are null, amounts are shown without a currency.
            var currency = record.EConomicCurrency ?? record.CurrencyCode;
            // A draft whose invoice status equals the deleted status, in any letter case, is
            // neither linked nor offered as a PDF.
            var draftDeleted = string.Equals(record.InvoiceStatus, EConomicDefaults.StatusDeleted, StringComparison.InvariantCultureIgnoreCase);

            // The invoice total is shown only when a draft or booked invoice exists, and the VAT
            // zone text is null when the number is 0. For example, with no booked invoice, draft
            // 17 and a deleted status, the link gets no numbers and HasDraftPdf is false.
            var model = new EConomicOrderSyncModel
            {
                Id = record.Id,
                OrderId = record.OrderId,
                CustomOrderNumber = order?.CustomOrderNumber ?? record.OrderId.ToString(),
                StoreName = storeName,
                StatusId = record.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(record.Status),
                PaymentStatusId = record.PaymentStatusId,
                PaymentStatus = await _localizationService.GetLocalizedEnumAsync(record.PaymentStatus),
                DocumentStatusId = record.DocumentStatusId,
                DocumentStatus = await _localizationService.GetLocalizedEnumAsync(record.DocumentStatus),
                DraftInvoiceNumber = record.DraftInvoiceNumber,
                BookedInvoiceNumber = record.BookedInvoiceNumber,
                InvoiceStatus = record.InvoiceStatus,
                InvoiceTotal = record.HasDocument ? FormatAmount(record.InvoiceTotal, currency) : null,
                Remainder = record.Remainder.HasValue ? FormatAmount(record.Remainder.Value, currency) : null,
                VatZoneNumber = record.VatZoneNumber,
                VatZone = record.VatZoneNumber > 0 ? record.VatZoneNumber.ToString() : null,
                CustomerNumber = record.CustomerNumber,
                LastSource = await _localizationService.GetLocalizedEnumAsync(record.LastSource),
                Attempts = record.Attempts,
                LastError = record.LastError,
                NextAttemptOn = await ToUserTimeAsync(record.NextAttemptOnUtc),
                UploadedOn = await ToUserTimeAsync(record.UploadedOnUtc),
                BookedOn = await ToUserTimeAsync(record.BookedOnUtc),
                PaidOn = await ToUserTimeAsync(record.PaidOnUtc),
                MarkedPaidOn = await ToUserTimeAsync(record.MarkedPaidOnUtc),
                DocumentSentOn = await ToUserTimeAsync(record.DocumentSentOnUtc),
                UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(record.UpdatedOnUtc, DateTimeKind.Utc),
                OpenInEConomicUrl = EConomicDefaults.GetInvoiceUrl(record.BookedInvoiceNumber, draftDeleted ? null : record.DraftInvoiceNumber),
                CustomerUrl = EConomicDefaults.GetCustomerUrl(record.CustomerNumber),
                HasDocument = record.HasDocument,
                HasPdf = record.BookedInvoiceNumber.HasValue,
                HasDraftPdf = !record.BookedInvoiceNumber.HasValue && record.DraftInvoiceNumber.HasValue && !draftDeleted
            };

            // Each refund becomes its amount and localized status without a currency, such as
            // "25.50 (status)", joined by ", "; a null or empty list gives an empty summary.
            var summary = new List<string>();
            foreach (var refund in refunds ?? new List<EConomicRefundSync>())
                summary.Add($"{FormatAmount(refund.Amount, null)} ({await _localizationService.GetLocalizedEnumAsync(refund.Status)})");
            model.RefundsSummary = string.Join(", ", summary);

            return model;
        }

        /// <summary>
        /// Prepares the row of one refund; canSend says whether the user may send refunds at all,
        /// a refund whose credit note is created is not sent again.
        /// </summary>
        public virtual async Task<EConomicRefundModel> PrepareRefundModelAsync(EConomicRefundSync refund, bool canSend)
        {
            //a draft credit note is gone when the plug-in deleted it or the status check found it deleted in e-conomic
            var draftGone = refund.DraftDeleted || string.Equals(refund.CreditNoteStatus, EConomicDefaults.StatusDeleted, StringComparison.OrdinalIgnoreCase);

            // CanSend is false once the refund's status is Created, even when the user may send. A
            // PDF is offered for a booked credit note or a draft that is not gone.
            return new EConomicRefundModel
            {
                Id = refund.Id,
                RefundType = await _localizationService.GetLocalizedEnumAsync(refund.RefundType),
                StatusId = refund.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(refund.Status),
                Amount = FormatAmount(refund.Amount, null),
                CreditNoteDraftNumber = refund.CreditNoteDraftNumber,
                CreditNoteBookedNumber = refund.CreditNoteBookedNumber,
                CreditNoteStatus = refund.CreditNoteStatus,
                CreditNoteUrl = EConomicDefaults.GetInvoiceUrl(refund.CreditNoteBookedNumber, draftGone ? null : refund.CreditNoteDraftNumber),
                DraftDeleted = refund.DraftDeleted,
                HasPdf = refund.CreditNoteBookedNumber.HasValue || (refund.CreditNoteDraftNumber.HasValue && !draftGone),
                Attempts = refund.Attempts,
                LastError = refund.LastError,
                NextAttemptOn = await ToUserTimeAsync(refund.NextAttemptOnUtc),
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(refund.CreatedOnUtc, DateTimeKind.Utc),
                CompletedOn = await ToUserTimeAsync(refund.CompletedOnUtc),
                CanSend = canSend && refund.Status != EConomicRefundStatus.Created
            };
        }

        /// <summary>
        /// Prepares the search of the synced orders: stores, statuses and payment statuses, each
        /// with "any" as 0.
        /// </summary>
        public virtual async Task<EConomicOrderSyncSearchModel> PrepareOrderSyncSearchModelAsync(EConomicOrderSyncSearchModel searchModel)
        {
            // The "any" text is fetched once and shared by all three drop-downs.
            var anyText = await GetAnyTextAsync();

            searchModel.AvailableStores = await PrepareStoresAsync(anyText);
            searchModel.AvailableStatuses = await PrepareEnumAsync<EConomicSyncStatus>(anyText);
            searchModel.AvailablePaymentStatuses = await PrepareEnumAsync<EConomicPaymentStatus>(anyText);
            // The default grid page size is applied only when none was submitted.
            if (searchModel.PageSize <= 0)
                searchModel.SetGridPageSize();

            return searchModel;
        }

        /// <summary>
        /// Prepares one page of the synced orders that match the search.
        /// </summary>
        public virtual async Task<EConomicOrderSyncListModel> PrepareOrderSyncListModelAsync(EConomicOrderSyncSearchModel searchModel)
        {
            // Filter ids of 0 or below become null, which means no filter. The 1-based page
            // becomes a 0-based index no lower than 0, and a page size of 0 or below passes
            // int.MaxValue.
            var records = await _orderSyncService.SearchAsync(
                storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
                statusId: searchModel.StatusId > 0 ? searchModel.StatusId : null,
                paymentStatusId: searchModel.PaymentStatusId > 0 ? searchModel.PaymentStatusId : null,
                orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
                invoiceText: string.IsNullOrWhiteSpace(searchModel.InvoiceText) ? null : searchModel.InvoiceText.Trim(),
                pageIndex: Math.Max(searchModel.Page - 1, 0),
                pageSize: searchModel.PageSize > 0 ? searchModel.PageSize : int.MaxValue);

            // Orders and refunds are loaded once for the page's distinct order ids rather than per
            // row. An order that is not found gives null, and the custom order number then falls
            // back to the order id.
            var orderIds = records.Select(record => record.OrderId).Distinct().ToArray();
            var orders = (await _orderService.GetOrdersByIdsAsync(orderIds)).ToDictionary(order => order.Id);
            var refunds = await _orderSyncService.GetRefundsByOrderIdsAsync(orderIds);

            // The projection runs per row: the store name is looked up for each record, and the
            // page's refunds are filtered down to that row's order.
            return await new EConomicOrderSyncListModel().PrepareToGridAsync(searchModel, records, () => records.SelectAwait(async record =>
                await PrepareSyncModelAsync(record,
                    orders.GetValueOrDefault(record.OrderId),
                    (await _storeService.GetStoreByIdAsync(record.StoreId))?.Name,
                    refunds.Where(refund => refund.OrderId == record.OrderId).ToList())));
        }

        /// <summary>
        /// Prepares the search of the log: stores, log types and levels, each with "any" as 0.
        /// </summary>
        public virtual async Task<EConomicLogSearchModel> PrepareLogSearchModelAsync(EConomicLogSearchModel searchModel)
        {
            var anyText = await GetAnyTextAsync();

            searchModel.AvailableStores = await PrepareStoresAsync(anyText);
            searchModel.AvailableLogTypes = await PrepareEnumAsync<EConomicLogType>(anyText);
            searchModel.AvailableLogLevels = await PrepareEnumAsync<EConomicLogLevel>(anyText);
            if (searchModel.PageSize <= 0)
                searchModel.SetGridPageSize();

            return searchModel;
        }

        /// <summary>
        /// Prepares one page of the log entries that match the search; the dates are the user's
        /// days, the "to" day included.
        /// </summary>
        public virtual async Task<EConomicLogListModel> PrepareLogListModelAsync(EConomicLogSearchModel searchModel)
        {
            // The "to" date is moved to midnight starting the next day before conversion, so
            // entries from the whole "to" day are included; a "to" of day D searches up to the
            // start of day D+1.
            var entries = await _logService.SearchAsync(
                createdFromUtc: await ToUtcAsync(searchModel.CreatedFrom),
                createdToUtc: await ToUtcAsync(searchModel.CreatedTo?.Date.AddDays(1)),
                storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
                logTypeId: searchModel.LogTypeId > 0 ? searchModel.LogTypeId : null,
                logLevelId: searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
                orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
                searchText: string.IsNullOrWhiteSpace(searchModel.SearchText) ? null : searchModel.SearchText.Trim(),
                pageIndex: Math.Max(searchModel.Page - 1, 0),
                pageSize: searchModel.PageSize > 0 ? searchModel.PageSize : int.MaxValue);

            // Orders are loaded only for positive order ids, so entries without an order get a
            // null custom order number.
            var orders = (await _orderService.GetOrdersByIdsAsync(entries.Select(entry => entry.OrderId).Where(id => id > 0).Distinct().ToArray()))
                .ToDictionary(order => order.Id);

            // A store name is looked up only for a StoreId above 0.
            return await new EConomicLogListModel().PrepareToGridAsync(searchModel, entries, () => entries.SelectAwait(async entry => new EConomicLogModel
            {
                Id = entry.Id,
                StoreName = entry.StoreId > 0 ? (await _storeService.GetStoreByIdAsync(entry.StoreId))?.Name : null,
                LogTypeId = entry.LogTypeId,
                LogType = await _localizationService.GetLocalizedEnumAsync(entry.LogType),
                LogLevelId = entry.LogLevelId,
                LogLevel = await _localizationService.GetLocalizedEnumAsync(entry.LogLevel),
                OrderId = entry.OrderId,
                CustomOrderNumber = orders.GetValueOrDefault(entry.OrderId)?.CustomOrderNumber,
                Sku = entry.Sku,
                Message = entry.Message,
                Details = entry.Details,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(entry.CreatedOnUtc, DateTimeKind.Utc)
            }));
        }

        /// <summary>
        /// Converts a date the user entered in their own time zone to UTC.
        /// </summary>
        public virtual async Task<DateTime?> ToUtcAsync(DateTime? userTime)
        {
            // A missing date stays null, which the log search takes as no bound.
            if (!userTime.HasValue)
                return null;

            // The offset is the user's time of the current moment minus UTC, and it is subtracted
            // from the entered value. A user at UTC+2 has an offset of two hours, so an entered
            // 10:00 becomes 08:00 UTC.
            var utcNow = DateTime.UtcNow;
            var offset = await _dateTimeHelper.ConvertToUserTimeAsync(utcNow, DateTimeKind.Utc) - utcNow;

            return DateTime.SpecifyKind(userTime.Value - offset, DateTimeKind.Utc);
        }

        /// <summary>
        /// Null stays null; any other value is converted from UTC to the user's time.
        /// </summary>
        private async Task<DateTime?> ToUserTimeAsync(DateTime? utc)
        {
            return utc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc) : null;
        }

        private static string FormatAmount(decimal amount, string currency)
        {
            // N2 gives two decimals with the current culture's group separators, and a currency,
            // when given, follows after a space. Under an English culture, 1234.5 and "DKK" give
            // "1,234.50 DKK".
            return string.IsNullOrEmpty(currency) ? amount.ToString("N2") : $"{amount:N2} {currency}";
        }

        private Task<string> GetAnyTextAsync()
        {
            // The same localized "any" text heads every search drop-down.
            return _localizationService.GetResourceAsync("Admin.MelveVo.EConomicIntegration.Settings.Any");
        }

        private async Task<IList<SelectListItem>> PrepareStoresAsync(string anyText)
        {
            // The "any" item with value "0" comes first, then each store under its id.
            var items = new List<SelectListItem> { new(anyText, "0") };
            foreach (var store in await _storeService.GetAllStoresAsync())
                items.Add(new SelectListItem(store.Name, store.Id.ToString()));

            return items;
        }

        private async Task<IList<SelectListItem>> PrepareEnumAsync<TEnum>(string anyText) where TEnum : struct, Enum
        {
            var items = new List<SelectListItem> { new(anyText, "0") };
            // Enum members whose value is 0 are skipped because 0 already stands for "any"; each
            // remaining item's value is the member's integer as text.
            foreach (var value in Enum.GetValues<TEnum>().Where(value => Convert.ToInt32(value) != 0))
                items.Add(new SelectListItem(await _localizationService.GetLocalizedEnumAsync(value), Convert.ToInt32(value).ToString()));

            return items;
        }
    }
}
