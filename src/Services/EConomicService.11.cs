using System;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Messages;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Tax;
using System.IO;


namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public partial class EConomicService : IEConomicService
{
    // Make sure the items are not sent twice 
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, SemaphoreSlim> _orderSyncLocks = new();

    protected class CustomerOutcome
    {
        public int CustomerNumber { get; set; }

        public int LayoutNumber { get; set; }

        public string Error { get; set; }
        public string Details { get; set; }

        public bool StopRun { get; set; }

        public DateTime? RetryAtUtc { get; set; }

        public string CacheKey { get; set; }
    }

    protected class DocumentLookup
    {
        public EConomicBookedInvoice Booked { get; set; }

        public EConomicDraftInvoice Draft { get; set; }
        public string Error { get; set; }
        public string Details { get; set; }
        public bool StopRun { get; set; }
        public DateTime? RetryAtUtc { get; set; }
        public string Warning { get; set; }

        public DocumentLookup Fail<TResult>(EConomicResponse<TResult> response)
        {
            Error = response.Error;
            Details = response.FormatDetails();
            StopRun = response.IsConnectionProblem;
            RetryAtUtc = response.RetryAtUtc;
            return this;
        }
    }

    private static void AddIfError<T>(EConomicResponse<T> response, CustomerLayoutResult lists)
    {
        if (response != null && !response.IsSuccess && !string.IsNullOrWhiteSpace(response.Error))
            lists.Errors.Add(response.Error);
    }

    public virtual async Task<(EConomicOrderSync Sync, string Error)> RefreshStatusManuallyAsync(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return (null, "Order not found.");

        if (order.Deleted)
            return (null, "Order is deleted.");

        var sync = await _syncService.GetByOrderIdAsync(orderId);
        if (sync == null)
            return (null, "This order has no eConomic sync row (not exported yet).");

        var storeId = order.StoreId;
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeId);
        if (!settings.Enabled)
            return (null, "eConomic integration is disabled for this store.");

        var connection = await _connectionService.GetByStoreIdAsync(storeId);
        if (connection == null)
            return (null, "eConomic API keys are not configured for this store.");

        var client = _clientFactory.Create(connection);

        var serialLock = _orderSyncLocks.GetOrAdd(orderId, _ => new SemaphoreSlim(1, 1));
        await serialLock.WaitAsync();

        try
        {
            await ReFindDocumentAsync(sync, order, settings, client, connection);

            if (sync.EConomicBookedInvoiceNumber > 0)
                await UpdatePaymentStatusAsync(sync, order, settings, client);

            return (sync, null);
        }
        finally
        {
            serialLock.Release();
        }
    }
}
