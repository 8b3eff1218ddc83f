/*
 * Main contract of the integration: settings checks, connecting to and leaving an agreement,
 * reading agreement lists, matching and creating products, queueing and exporting orders, reacting
 * to order events, and fetching PDFs. Manual actions return the affected sync record together with
 * a message. Most results report failure through an Error or Message element rather than a
 * separate type. Members that take storeScope or storeId work on one store, while
 * ExportOrdersAsync accepts null for all stores.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core.Domain.Orders;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public interface IEConomicService
    {
        /// <summary>
        /// Synchronous and works from a settings object alone, unlike the async members that take a
        /// store.
        /// </summary>
        bool IsEnabledAndConfigured(EConomicIntegrationSettings settings);

        /// <summary>Whether the store carries a live agreement.</summary>
        bool IsConnected(EConomicIntegrationSettings settings);

        /// <summary>
        /// Connection for a store.
        /// </summary>
        EConomicConnection CreateConnection(EConomicIntegrationSettings settings, int storeId);
        Task<(EConomicSelf Self, string Error)> TestConnectionAsync(int storeScope, int previousAgreementNumber = 0);
        Task<(bool Success, string Message)> DisconnectAsync(int storeScope);
        Task<EConomicAgreementLists> GetListsAsync(EConomicIntegrationSettings settings, int storeId);
        Task<IList<string>> GetMissingProductsAsync(EConomicIntegrationSettings settings, int storeId);
        /// <summary>
        /// The result splits products three ways: newly created, already present, and failed. Details
        /// carries a message for the run.
        /// </summary>
        Task<(int Created, int Existing, int Failed, string Details)> CreateMissingProductsAsync(int storeScope);
        Task ClearCacheAsync();

        /// <summary>
        /// Uploads the orders waiting in the queue.
        /// </summary>
        /// <param name="storeId">A store to export; null exports every store.</param>
        /// <param name="waitForRun">Whether to wait for the run to finish.</param>
        Task<EConomicRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false);

        /// <summary>
        /// Sends one order now.
        /// </summary>
        Task<(EConomicOrderSync Record, EConomicUploadResult Result)> ExportOrderManuallyAsync(int orderId);
        Task<(int Added, int Skipped)> QueueOrdersAsync(IList<int> orderIds, UploadSource source);

        /// <summary>
        /// Adds every order created in the period that has no e-conomic record yet.
        /// </summary>
        Task<(int Added, int Skipped)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc, DateTime createdToUtc);
        Task<(EConomicOrderSync Record, string Message)> RefreshStatusManuallyAsync(int orderId);
        /// <summary>
        /// There is one handler for each order event that ExportTrigger can name: placed, paid,
        /// shipped and completed.
        /// </summary>
        Task HandleOrderPlacedAsync(Order order);
        Task HandleOrderPaidAsync(Order order);
        Task HandleOrderShippedAsync(Order order);
        Task HandleOrderCompletedAsync(Order order);
        Task<(EConomicRefundSync Record, string Message)> SendRefundManuallyAsync(int refundId);
        /// <summary>
        /// Receives the refunded amount, so a partial refund and a full one come through the same
        /// call.
        /// </summary>
        Task HandleOrderRefundedAsync(Order order, decimal amount);
        Task HandleOrderCancelledAsync(Order order);

        /// <summary>
        /// Fetches document PDFs.
        /// </summary>
        Task<(byte[] Pdf, string FileName, string Error)> GetInvoicePdfAsync(int orderId);
        /// <summary>
        /// Keyed by refund id, not order id, because an order can hold several refunds.
        /// </summary>
        Task<(byte[] Pdf, string FileName, string Error)> GetCreditNotePdfAsync(int refundId);

        /// <summary>
        /// Sends the document of one order now.
        /// </summary>
        /// <returns>The sync record and a sentence about what happened.</returns>
        Task<(EConomicOrderSync Record, string Message)> SendDocumentManuallyAsync(int orderId);
    }
}
