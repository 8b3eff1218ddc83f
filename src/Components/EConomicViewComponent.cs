/*
 * Admin view component that renders e-conomic widgets in three nopCommerce admin zones: buttons on
 * the order list, action buttons on an order's page, and a sync-status block on an order's page.
 * InvokeAsync dispatches on the zone name. Each of the three branches checks a permission, and the
 * order branches also load the order and its store's integration settings; any failed check
 * returns empty content. HasExportedDocument and CanBeExported are used by both the details block
 * and the action buttons, so the two agree on when an order may be exported. Exceptions inside the
 * try blocks render nothing and are logged only when the store's debug setting is on.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Factories;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using MelveVo.Plugin.Misc.EConomicIntegration.Models;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Core.Domain.Payments;
using Nop.Services.Stores;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Areas.Admin.Models.Orders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Components;

[ViewComponent(Name = "EConomicIntegration")]
public class EConomicViewComponent : NopViewComponent
{
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IEConomicLogService _logService;
    private readonly IEConomicOrderSyncService _orderSyncService;
    private readonly IEConomicService _economicService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IOrderService _orderService;
    private readonly IPermissionService _permissionService;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private readonly EConomicModelFactory _modelFactory;

    public EConomicViewComponent(
        ZENDATRALogger zendatraLogger,
        IEConomicLogService logService,
        IEConomicOrderSyncService orderSyncService,
        IEConomicService economicService,
        IGenericAttributeService genericAttributeService,
        IOrderService orderService,
        IPermissionService permissionService,
        ISettingService settingService,
        IStoreService storeService,
        IWorkContext workContext,
        EConomicModelFactory modelFactory)
    {
        _zendatraLogger = zendatraLogger;
        _logService = logService;
        _orderSyncService = orderSyncService;
        _economicService = economicService;
        _genericAttributeService = genericAttributeService;
        _orderService = orderService;
        _permissionService = permissionService;
        _settingService = settingService;
        _storeService = storeService;
        _workContext = workContext;
        _modelFactory = modelFactory;
    }

    /// <summary>
    /// Any zone other than the three handled ones falls through to the OrderDetailsBlock test and
    /// returns empty content.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object? additionalData = null)
    {
        if (widgetZone.Equals(AdminWidgetZones.OrderListButtons))
        {
            if (!await _permissionService.AuthorizeAsync(EConomicDefaults.ExportInvoicesPermission))
                return Content(string.Empty);

            return View(EConomicDefaults.OrderListButtonsViewPath);
        }

        if (widgetZone.Equals(AdminWidgetZones.OrderDetailsButtons))
        {
            // This single pattern test rejects null, any value that is not an OrderModel, and an
            // OrderModel whose Id is 0.
            if (additionalData is not OrderModel { Id: not 0 } model)
                return Content(string.Empty);

            return await GetOrderDetailsButtonsAsync(model.Id);
        }

        if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) || additionalData is not OrderModel { Id: not 0 } orderModel)
            return Content(string.Empty);

        // Viewing the block needs the manage-integration permission. The abilities to edit inside
        // the block are granted separately below through the export permission.
        if (!await _permissionService.AuthorizeAsync(EConomicDefaults.ManageIntegrationPermission))
            return Content(string.Empty);

        var order = await _orderService.GetOrderByIdAsync(orderModel.Id);
        if (order == null)
            return Content(string.Empty);

        // Settings are loaded for the order's own store, so in a multi-store setup the block
        // follows that store's configuration.
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(order.StoreId);
        var isEnabled = _economicService.IsEnabledAndConfigured(settings);

        // Only code inside this try is guarded. Failures in the permission check, the order lookup
        // or the settings load above propagate to the caller.
        try
        {
            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);

            // An order that already has a sync record still shows its block after the integration
            // is disabled or unconfigured. Only orders that were never synced are hidden.
            if (!isEnabled && record == null)
                return Content(string.Empty);

            var canEdit = await _permissionService.AuthorizeAsync(EConomicDefaults.ExportInvoicesPermission);
            var canViewLog = await _permissionService.AuthorizeAsync(EConomicDefaults.ManageLogsPermission);
            var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
            EConomicOrderSyncModel model;

            if (record != null)
            {
                // The store is looked up from the record's StoreId. If no store is found, a null
                // name is passed to the factory.
                var store = await _storeService.GetStoreByIdAsync(record.StoreId);
                model = await _modelFactory.PrepareSyncModelAsync(record, order, store?.Name, refunds);
                // The factory's HasDocument value is overwritten with the stricter
                // HasExportedDocument test, so a record that holds only a draft invoice shows as
                // having no document.
                model.HasDocument = HasExportedDocument(record);
            }
            else
            {
                model = new EConomicOrderSyncModel
                {
                    OrderId = order.Id,
                    CustomOrderNumber = order.CustomOrderNumber
                };
            }

            model.CanExport = CanBeExported(order, record);
            model.IsEnabled = isEnabled;
            model.CanEdit = canEdit;
            model.CanViewLog = canViewLog;
            // The log count query runs only for users allowed to view logs; everyone else gets 0.
            model.LogCount = canViewLog ? await _logService.CountByOrderAsync(order.Id) : 0;

            foreach (var refund in refunds)
                model.Refunds.Add(await _modelFactory.PrepareRefundModelAsync(refund, canEdit && isEnabled));

            ViewBag.ShowLogSaveData = await _genericAttributeService.GetAttributeAsync<bool>(
                await _workContext.GetCurrentCustomerAsync(),
                ZENDATRALogger.ShowDataCustomerAttribute);

            return View(EConomicDefaults.OrderDetailsBlockViewPath, model);
        }
        catch (Exception ex)
        {
            // showDebugInfo decides only whether the failure is logged. In both cases the widget
            // renders nothing.
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"E-conomic order sync widget failed for order {order.Id}. Reason: {ex.Message}");

            return Content(string.Empty);
        }
    }

    /// <summary>
    /// Renders the export action for one order only when the user may export, the order exists, its
    /// store's integration is enabled and configured, no exported document exists and the order is
    /// still exportable. Each failed condition returns empty content.
    /// </summary>
    protected virtual async Task<IViewComponentResult> GetOrderDetailsButtonsAsync(int orderId)
    {
        if (!await _permissionService.AuthorizeAsync(EConomicDefaults.ExportInvoicesPermission))
            return Content(string.Empty);

        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return Content(string.Empty);

        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(order.StoreId);
        if (!_economicService.IsEnabledAndConfigured(settings))
            return Content(string.Empty);

        try
        {
            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            if (HasExportedDocument(record))
                return Content(string.Empty);

            if (!CanBeExported(order, record))
                return Content(string.Empty);

            // The view receives just the order id as its model.
            return View(EConomicDefaults.OrderActionsViewPath, order.Id);
        }
        catch (Exception ex)
        {
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"E-conomic action widget failed for order {order.Id}. Reason: {ex.Message}");

            return Content(string.Empty);
        }
    }

    /// <summary>
    /// True only for a record that has HasDocument set, a status of Uploaded or Voided, and either
    /// a booked invoice number or an invoice status other than "draft" in any letter case. Example:
    /// Uploaded, no booked number and InvoiceStatus "Draft" gives false, so the export buttons
    /// still appear. The same record with InvoiceStatus null gives true, because null never equals
    /// "draft".
    /// </summary>
    protected static bool HasExportedDocument(EConomicOrderSync? record)
    {
        if (record is not { HasDocument: true })
            return false;

        if (record.Status is not EConomicSyncStatus.Uploaded and not EConomicSyncStatus.Voided)
            return false;

        return record.BookedInvoiceNumber.HasValue || !string.Equals(record.InvoiceStatus, "draft", StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// An order is exportable unless it is cancelled, its payment is refunded or voided, or its
    /// sync record is voided. With no record, record?.Status is null, which is not Voided, so only
    /// the order's own states decide. A partially refunded payment does not block export.
    /// </summary>
    protected static bool CanBeExported(Order order, EConomicOrderSync? record)
    {
        return order.OrderStatus != OrderStatus.Cancelled
               && order.PaymentStatus != PaymentStatus.Refunded
               && order.PaymentStatus != PaymentStatus.Voided
               && record?.Status != EConomicSyncStatus.Voided;
    }
}
