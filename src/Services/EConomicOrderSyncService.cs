/*
 * Wraps two repositories: one sync record per shop order, and any number of refund records per
 * order. Lookups find records by id, order id, or invoice and credit note numbers scoped to an
 * agreement. Queue queries return due work for a store, oldest Id first, capped at a batch size.
 * Cursor queries return records with an Id above the caller's last seen Id, so callers can walk a
 * whole agreement in batches. The update methods stamp UpdatedOnUtc before saving.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// Reads and writes the stored sync state of orders and refunds.
/// </summary>
public class EConomicOrderSyncService : IEConomicOrderSyncService
{
    #region Fields

    /// <summary>
    /// Holds one record per shop order, carrying its draft and booked invoice numbers, statuses and
    /// retry schedule.
    /// </summary>
    private readonly IRepository<EConomicOrderSync> _orderSyncRepository;
    /// <summary>
    /// Holds the credit note state of each refund; an order can have several of these records.
    /// </summary>
    private readonly IRepository<EConomicRefundSync> _refundSyncRepository;

    #endregion

    #region Ctor

    public EConomicOrderSyncService(IRepository<EConomicOrderSync> orderSyncRepository,
        IRepository<EConomicRefundSync> refundSyncRepository)
    {
        _orderSyncRepository = orderSyncRepository;
        _refundSyncRepository = refundSyncRepository;
    }

    #endregion

    #region Methods

    #region Orders

    /// <summary>
    /// Returns the first record with this order id, or null when there is none; GetOrCreateAsync
    /// relies on the null to decide whether to insert.
    /// </summary>
    public virtual async Task<EConomicOrderSync> GetByOrderIdAsync(int orderId)
    {
        return (await _orderSyncRepository.GetAllAsync(query => query.Where(x => x.OrderId == orderId)))
            .FirstOrDefault();
    }

    public virtual async Task<IList<EConomicOrderSync>> GetByOrderIdsAsync(int[] orderIds)
    {
        // A null or empty id array gives a new empty list without a query.
        if (orderIds == null || orderIds.Length == 0)
            return new List<EConomicOrderSync>();

        return await _orderSyncRepository.GetAllAsync(query => query.Where(x => orderIds.Contains(x.OrderId)));
    }

    /// <summary>
    /// Draft numbers are only compared within the given agreement, and records without a draft are
    /// excluded before their value is read.
    /// </summary>
    public virtual async Task<IList<EConomicOrderSync>> GetByDraftNumbersAsync(int agreementNumber, int[] draftNumbers)
    {
        if (draftNumbers == null || draftNumbers.Length == 0)
            return new List<EConomicOrderSync>();

        return await _orderSyncRepository.GetAllAsync(query => query
            .Where(x => x.AgreementNumber == agreementNumber && x.DraftInvoiceNumber != null
                && draftNumbers.Contains(x.DraftInvoiceNumber.Value)));
    }

    /// <summary>
    /// Works like the draft lookup, but on booked invoice numbers.
    /// </summary>
    public virtual async Task<IList<EConomicOrderSync>> GetByBookedNumbersAsync(int agreementNumber, int[] bookedNumbers)
    {
        if (bookedNumbers == null || bookedNumbers.Length == 0)
            return new List<EConomicOrderSync>();

        return await _orderSyncRepository.GetAllAsync(query => query
            .Where(x => x.AgreementNumber == agreementNumber && x.BookedInvoiceNumber != null
                && bookedNumbers.Contains(x.BookedInvoiceNumber.Value)));
    }

    public virtual async Task<EConomicOrderSync> GetByIdAsync(int id)
    {
        return await _orderSyncRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Saves the record and stamps its update time.
    /// </summary>
    public virtual async Task UpdateAsync(EConomicOrderSync record)
    {
        // The timestamp is set on the entity before the write, so it is saved in the same update.
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _orderSyncRepository.UpdateAsync(record);
    }

    /// <summary>
    /// Searches the records, newest first; a null or 0 filter matches everything. The invoice text
    /// matches a draft or booked number when it is a number, else the invoice status or last error.
    /// </summary>
    public virtual async Task<IPagedList<EConomicOrderSync>> SearchAsync(int? storeId = null, int? statusId = null,
        int? paymentStatusId = null, int? orderId = null, string invoiceText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Null or non-positive filters add no condition, because a lifted comparison with null is
        // false.
        return await _orderSyncRepository.GetAllPagedAsync(query =>
        {
            if (storeId > 0)
                query = query.Where(x => x.StoreId == storeId.Value);

            if (statusId > 0)
                query = query.Where(x => x.StatusId == statusId.Value);

            if (paymentStatusId > 0)
                query = query.Where(x => x.PaymentStatusId == paymentStatusId.Value);

            if (orderId > 0)
                query = query.Where(x => x.OrderId == orderId.Value);

            if (!string.IsNullOrWhiteSpace(invoiceText))
            {
                var text = invoiceText.Trim();
                // Text that parses as an integer is treated as an invoice number: "1042" matches a
                // draft or booked number of 1042. Text such as "booked" is searched within the
                // invoice status and the last error instead.
                if (int.TryParse(text, out var number))
                    query = query.Where(x => x.DraftInvoiceNumber == number || x.BookedInvoiceNumber == number);
                else
                    query = query.Where(x => x.InvoiceStatus.Contains(text) || x.LastError.Contains(text));
            }

            // Newest means highest Id, not latest update.
            return query.OrderByDescending(x => x.Id);
        }, pageIndex, pageSize);
    }

    /// <summary>
    /// Pending and retry-pending records of the store whose next attempt is due.
    /// </summary>
    public virtual async Task<IList<EConomicOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // Failed records are included so that they are retried. A null NextAttemptOnUtc counts as
        // due at once, and a batch size of 0 returns nothing.
        return await _orderSyncRepository.GetAllAsync(query => query
            .Where(x => x.StoreId == storeId
                && (x.StatusId == (int)EConomicSyncStatus.Pending || x.StatusId == (int)EConomicSyncStatus.Failed)
                && (x.NextAttemptOnUtc == null || x.NextAttemptOnUtc <= utcNow))
            .OrderBy(x => x.Id)
            .Take(batchSize));
    }

    /// <summary>
    /// Booked invoices of the store whose document is due to be sent.
    /// </summary>
    public virtual async Task<IList<EConomicOrderSync>> GetDueDocumentsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // A document is due only after the invoice has been booked. This queue uses the same
        // NextAttemptOnUtc field as the upload retries.
        return await _orderSyncRepository.GetAllAsync(query => query
            .Where(x => x.StoreId == storeId
                && x.DocumentStatusId == (int)EConomicDocumentStatus.Pending
                && x.BookedInvoiceNumber != null
                && (x.NextAttemptOnUtc == null || x.NextAttemptOnUtc <= utcNow))
            .OrderBy(x => x.Id)
            .Take(batchSize));
    }

    /// <summary>
    /// Invoices paid on e-conomic since paidFromUtc whose shop order was not marked paid yet.
    /// </summary>
    public virtual async Task<IList<EConomicOrderSync>> GetPaidNotMarkedAsync(int storeId, DateTime paidFromUtc, int batchSize)
    {
        // Records with no PaidOnUtc fail the comparison, so only payments recorded on or after
        // paidFromUtc are returned.
        return await _orderSyncRepository.GetAllAsync(query => query
            .Where(x => x.StoreId == storeId
                && x.PaymentStatusId == (int)EConomicPaymentStatus.Paid
                && x.MarkedPaidOnUtc == null
                && x.PaidOnUtc >= paidFromUtc)
            .OrderBy(x => x.Id)
            .Take(batchSize));
    }

    /// <summary>
    /// Unbooked drafts of the agreement after the id cursor; voided and deleted drafts are left out.
    /// </summary>
    public virtual async Task<IList<EConomicOrderSync>> GetDraftsAsync(int agreementNumber, int afterId, int batchSize)
    {
        // Callers pass the last Id of the previous batch as afterId to continue from there. The
        // explicit null test keeps records that have no invoice status yet.
        return await _orderSyncRepository.GetAllAsync(query => query
            .Where(x => x.AgreementNumber == agreementNumber
                && x.Id > afterId
                && x.DraftInvoiceNumber != null
                && x.BookedInvoiceNumber == null
                && x.StatusId != (int)EConomicSyncStatus.Voided
                && (x.InvoiceStatus == null || x.InvoiceStatus != EConomicDefaults.StatusDeleted))
            .OrderBy(x => x.Id)
            .Take(batchSize));
    }

    /// <summary>
    /// Booked invoices of the agreement after the id cursor that are neither paid nor voided.
    /// </summary>
    public virtual async Task<IList<EConomicOrderSync>> GetOpenBookedAsync(int agreementNumber, int afterId, int batchSize)
    {
        // Both payment statuses and the sync status are checked, so a record voided in either
        // place is left out.
        return await _orderSyncRepository.GetAllAsync(query => query
            .Where(x => x.AgreementNumber == agreementNumber
                && x.Id > afterId
                && x.BookedInvoiceNumber != null
                && x.PaymentStatusId != (int)EConomicPaymentStatus.Paid
                && x.PaymentStatusId != (int)EConomicPaymentStatus.Voided
                && x.StatusId != (int)EConomicSyncStatus.Voided)
            .OrderBy(x => x.Id)
            .Take(batchSize));
    }

    /// <summary>
    /// An existing record is returned unchanged; initialStatus and source are used only when a new
    /// record is created.
    /// </summary>
    public virtual async Task<EConomicOrderSync> GetOrCreateAsync(Order order, EConomicSyncStatus initialStatus, UploadSource source)
    {
        var record = await GetByOrderIdAsync(order.Id);
        if (record != null)
            return record;

        // Creation and update times share one value, so a new record shows no later update.
        var now = DateTime.UtcNow;
        record = new EConomicOrderSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            Status = initialStatus,
            LastSource = source,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
        await _orderSyncRepository.InsertAsync(record);

        return record;
    }

    #endregion

    #region Refunds

    /// <summary>
    /// The refunds of an order in the order they were recorded.
    /// </summary>
    public virtual async Task<IList<EConomicRefundSync>> GetRefundsByOrderIdAsync(int orderId)
    {
        // Ordering by Id returns the refunds in insertion order.
        return await _refundSyncRepository.GetAllAsync(query => query
            .Where(x => x.OrderId == orderId)
            .OrderBy(x => x.Id));
    }

    public virtual async Task<IList<EConomicRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds)
    {
        if (orderIds == null || orderIds.Length == 0)
            return new List<EConomicRefundSync>();

        return await _refundSyncRepository.GetAllAsync(query => query
            .Where(x => orderIds.Contains(x.OrderId))
            .OrderBy(x => x.Id));
    }

    public virtual async Task<IList<EConomicRefundSync>> GetRefundsByCreditNoteNumbersAsync(int agreementNumber, int[] draftNumbers, int[] bookedNumbers)
    {
        // A null array becomes empty, so the other array can still be searched; the query runs
        // only when at least one array has numbers.
        draftNumbers ??= [];
        bookedNumbers ??= [];
        if (draftNumbers.Length == 0 && bookedNumbers.Length == 0)
            return new List<EConomicRefundSync>();

        // && binds tighter than ||, so each null check pairs with its own Contains. A refund
        // matches on either its draft or its booked number, within the agreement.
        return await _refundSyncRepository.GetAllAsync(query => query
            .Where(x => x.AgreementNumber == agreementNumber
                && (x.CreditNoteDraftNumber != null && draftNumbers.Contains(x.CreditNoteDraftNumber.Value)
                    || x.CreditNoteBookedNumber != null && bookedNumbers.Contains(x.CreditNoteBookedNumber.Value)))
            .OrderBy(x => x.Id));
    }

    /// <summary>
    /// Credit notes of the agreement after the id cursor that are neither paid nor deleted.
    /// </summary>
    public virtual async Task<IList<EConomicRefundSync>> GetOpenCreditNotesAsync(int agreementNumber, int afterId, int batchSize)
    {
        // A refund needs at least one credit note number. A null status counts as open, while the
        // literal statuses Paid and Deleted close it.
        return await _refundSyncRepository.GetAllAsync(query => query
            .Where(x => x.AgreementNumber == agreementNumber
                && x.Id > afterId
                && (x.CreditNoteDraftNumber != null || x.CreditNoteBookedNumber != null)
                && (x.CreditNoteStatus == null || x.CreditNoteStatus != "Paid" && x.CreditNoteStatus != "Deleted"))
            .OrderBy(x => x.Id)
            .Take(batchSize));
    }

    public virtual async Task<EConomicRefundSync> GetRefundByIdAsync(int id)
    {
        return await _refundSyncRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Inserts the refund as given and sets no timestamps itself.
    /// </summary>
    public virtual async Task InsertRefundAsync(EConomicRefundSync refund)
    {
        await _refundSyncRepository.InsertAsync(refund);
    }

    /// <summary>
    /// Saves the refund and stamps its update time.
    /// </summary>
    public virtual async Task UpdateRefundAsync(EConomicRefundSync refund)
    {
        // Set on the entity before the write, so it is saved with the update.
        refund.UpdatedOnUtc = DateTime.UtcNow;
        await _refundSyncRepository.UpdateAsync(refund);
    }

    /// <summary>
    /// Pending and retry-pending refunds of the store whose next attempt is due, oldest first.
    /// </summary>
    public virtual async Task<IList<EConomicRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // Mirrors GetDueAsync, but for refunds and using the refund status values.
        return await _refundSyncRepository.GetAllAsync(query => query
            .Where(x => x.StoreId == storeId
                && (x.StatusId == (int)EConomicRefundStatus.Pending || x.StatusId == (int)EConomicRefundStatus.Failed)
                && (x.NextAttemptOnUtc == null || x.NextAttemptOnUtc <= utcNow))
            .OrderBy(x => x.Id)
            .Take(batchSize));
    }

    #endregion

    #endregion
}
