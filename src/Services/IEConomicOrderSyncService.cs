/*
 * Contract for stored sync state: one EConomicOrderSync per shop order and any number of
 * EConomicRefundSync rows per order. Lookups go by order id, by row id, or by draft and booked
 * numbers paired with an agreement number. The due, draft and open queries take a batch size, and
 * the draft and open ones also take an afterId, so each read returns a bounded slice.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public interface IEConomicOrderSyncService
    {
        Task<EConomicOrderSync> GetByOrderIdAsync(int orderId);

        Task<IList<EConomicOrderSync>> GetByOrderIdsAsync(int[] orderIds);

        /// <summary>
        /// Sync records behind the given draft numbers.
        /// </summary>
        Task<IList<EConomicOrderSync>> GetByDraftNumbersAsync(int agreementNumber, int[] draftNumbers);
        Task<IList<EConomicOrderSync>> GetByBookedNumbersAsync(int agreementNumber, int[] bookedNumbers);

        Task<EConomicOrderSync> GetByIdAsync(int id);
        Task UpdateAsync(EConomicOrderSync record);
        Task<IPagedList<EConomicOrderSync>> SearchAsync(int? storeId = null, int? statusId = null, int? paymentStatusId = null, int? orderId = null, string invoiceText = null, int pageIndex = 0, int pageSize = int.MaxValue);
        Task<IList<EConomicOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize);
        Task<IList<EConomicOrderSync>> GetDueDocumentsAsync(int storeId, DateTime utcNow, int batchSize);
        /// <summary>
        /// paidFromUtc sets how far back paid orders are read, and batchSize caps the number of
        /// rows returned.
        /// </summary>
        Task<IList<EConomicOrderSync>> GetPaidNotMarkedAsync(int storeId, DateTime paidFromUtc, int batchSize);
        Task<IList<EConomicOrderSync>> GetDraftsAsync(int agreementNumber, int afterId, int batchSize);
        Task<IList<EConomicOrderSync>> GetOpenBookedAsync(int agreementNumber, int afterId, int batchSize);

        /// <summary>
        /// Reads the row for an order, creating it when there is none.
        /// </summary>
        Task<EConomicOrderSync> GetOrCreateAsync(Order order, EConomicSyncStatus initialStatus, UploadSource source);

        Task<IList<EConomicRefundSync>> GetRefundsByOrderIdAsync(int orderId);

        Task<IList<EConomicRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds);
        /// <summary>
        /// Draft numbers and booked numbers come in separate arrays, both under one agreement
        /// number.
        /// </summary>
        Task<IList<EConomicRefundSync>> GetRefundsByCreditNoteNumbersAsync(int agreementNumber, int[] draftNumbers, int[] bookedNumbers);
        Task<IList<EConomicRefundSync>> GetOpenCreditNotesAsync(int agreementNumber, int afterId, int batchSize);
        Task<EConomicRefundSync> GetRefundByIdAsync(int id);
        /// <summary>
        /// Refund rows have an explicit insert. Order rows have none here and are created only
        /// through GetOrCreateAsync.
        /// </summary>
        Task InsertRefundAsync(EConomicRefundSync refund);
        Task UpdateRefundAsync(EConomicRefundSync refund);
        Task<IList<EConomicRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize);
    }
}
