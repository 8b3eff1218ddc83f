using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Microsoft.Extensions.Logging;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Gdpr;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Date;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public partial class EConomicService : IEConomicService
{
    #region Methods

    /// <summary>
    /// Triggers a sync for one order. Validates the order sync row exists and is Uploaded,
    /// loads current per-store settings, and re-runs SendDocumentAsync for the order.
    /// Returns the refreshed sync row plus a status message (null on success).
    /// </summary>
    /// <param name="orderId">Primary key of the nopCommerce <c>[Order]</c> to sync. Must have
    /// an existing <c>EConomicOrderSync</c> row in status <c>Uploaded</c> with a document and a booked
    /// invoice number.</param>
    /// <returns>
    /// A tuple of the refreshed <see cref="EConomicOrderSync"/> (or <c>null</c> when the input
    /// was not found) and a human-readable status message suitable for display in the admin UI.
    /// </returns>
    public async Task<(EConomicOrderSync Record, string Message)> SendDocumentManuallyAsync(int orderId)
    {
        var sync = await _orderSyncService.GetByOrderIdAsync(orderId);
        if (sync is null || sync.Status != EConomicSyncStatus.Uploaded || !sync.HasDocument)
            return (sync, "Order is not in a synchronizable state.");

        if (!sync.BookedInvoiceNumber.HasValue)
            return (sync, "No booked invoice number on record - order cannot be re-sent.");

        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(sync.StoreId);
        if (!IsEnabledAndConfigured(settings))
            return (sync, "e-conomic integration is not configured for this store.");

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (sync, licenseError);

        var gate = GetStoreLock(sync.StoreId);
        if (!await gate.WaitAsync(EConomicDefaults.ManualRunWait))
            return (sync, "Another operation is already running for this store - please try again in a moment.");

        try
        {
            sync = await _orderSyncService.GetByOrderIdAsync(orderId);
            if (sync is null || sync.Status != EConomicSyncStatus.Uploaded || !sync.BookedInvoiceNumber.HasValue)
                return (sync, "Accounting record changed while waiting - please check the order again.");

            var (ok, _, error) = await SendDocumentAsync(sync, null, settings, CreateConnection(settings, sync.StoreId), true);
            return (sync, !ok || !string.IsNullOrEmpty(error) ? error ?? "Sync failed - see plugin log for details." : null);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Sends a refund sync to e-conomic. Progress is recorded in <see cref="EConomicRefundSync"/>.
    /// <para>
    /// Only creates; if the refund is already synced, returns its status instead (no resend).
    /// </para>
    /// </summary>
    /// <param name="refundId">Primary key of the <c>[EConomic_RefundSync]</c> row to sync.
    /// <c>Created</c> rows are already complete.</param>
    /// <returns>
    /// A tuple of the refreshed <see cref="EConomicRefundSync"/> (or <c>null</c> when the input
    /// was not found) and a human-readable status message suitable for display in the admin UI.
    /// </returns>
    public async Task<(EConomicRefundSync Record, string Message)> SendRefundManuallyAsync(int refundId)
    {
        var refund = await _orderSyncService.GetRefundByIdAsync(refundId);
        if (refund is null)
            return (null, "Refund record not found.");

        if (refund.Status == EConomicRefundStatus.Created)
            return (refund, "Refund already synced to e-conomic."); //already posted; no resend

        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(refund.StoreId);
        if (!IsEnabledAndConfigured(settings))
            return (refund, "e-conomic integration is not configured for this store.");

        if (settings.UseDemoAgreement)
            return (refund, GetDemoMessage());

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (refund, licenseError);

        var gate = GetStoreLock(refund.StoreId);
        if (!await gate.WaitAsync(EConomicDefaults.ManualRunWait))
            return (refund, "Another operation is already running for this store - please try again in a moment.");

        try
        {
            refund = await _orderSyncService.GetRefundByIdAsync(refundId);

            if (refund is null)
                return (null, "Refund record not found.");

            if (refund.Status == EConomicRefundStatus.Created)
                return (refund, "Refund already synced to e-conomic.");

            if (refund.Status != EConomicRefundStatus.Failed)
                refund.Attempts = 0;

            refund.Status = EConomicRefundStatus.Pending;

            var (created, _) = await SendRefundAsync(refund, settings, CreateConnection(settings, refund.StoreId), UploadSource.Manual);

            return (refund, created == true ? null : refund.LastError ?? "Refund sync failed - see plugin log for details.");
        }
        finally
        {
            gate.Release();
        }
    }
    #endregion
}
