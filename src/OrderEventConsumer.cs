/*
 * Receives order and shipment events from the nopCommerce event bus and relays each one to the
 * matching handler on the eConomic service. It passes the order, and for refunds also the refunded
 * amount. Status changes are filtered so that only real transitions into Cancelled or Complete
 * reach the service. Shipment events carry a shipment rather than an order, so the order is first
 * loaded through the order service by the shipment's OrderId.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.EConomicIntegration
{
    /// <summary>
    /// Subscribes to nopCommerce order lifecycle events and forwards them to the eConomic service.
    ///
    /// nopCommerce publishes:
    ///   OrderPlacedEvent     — order placed
    ///   OrderPaidEvent       — order paid
    ///   OrderRefundedEvent   — order refunded
    ///   ShipmentSentEvent    — shipment sent
    ///   ShipmentDeliveredEvent — shipment delivered
    ///   OrderStatusChangedEvent — used for cancel and complete transitions
    /// </summary>
    public class OrderEventConsumer :
        IConsumer<OrderPlacedEvent>,
        IConsumer<OrderPaidEvent>,
        IConsumer<OrderRefundedEvent>,
        IConsumer<OrderStatusChangedEvent>,
        IConsumer<ShipmentSentEvent>,
        IConsumer<ShipmentDeliveredEvent>
    {
        private readonly IEConomicService _economicService;
        /// <summary>
        /// Used only by the two shipment handlers, to look up the order a shipment belongs to.
        /// </summary>
        private readonly IOrderService _orderService;

        public OrderEventConsumer(
            IEConomicService economicService,
            IOrderService orderService)
        {
            _economicService = economicService;
            _orderService = orderService;
        }

        /// <summary>
        /// Fires when the order is placed.
        /// </summary>
        public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
        {
            await _economicService.HandleOrderPlacedAsync(eventMessage.Order);
        }

        public async Task HandleEventAsync(OrderPaidEvent eventMessage)
        {
            await _economicService.HandleOrderPaidAsync(eventMessage.Order);
        }

        public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
        {
            // Passes the event's refunded amount alongside the order, and that amount can be less
            // than the order total when the refund is partial.
            await _economicService.HandleOrderRefundedAsync(eventMessage.Order, eventMessage.Amount);
        }

        /// <summary>
        /// Handles both cancel and complete transitions.
        /// </summary>
        public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
        {
            var order = eventMessage.Order;
            // Skips events without an order, and events whose new status equals the previous one,
            // so an event that reports no real transition triggers nothing.
            if (order is null || order.OrderStatus == eventMessage.PreviousOrderStatus)
                return;

            // Any other target status, such as Pending or Processing, falls through both checks
            // and is ignored.
            if (order.OrderStatus == OrderStatus.Cancelled)
                await _economicService.HandleOrderCancelledAsync(order);
            else if (order.OrderStatus == OrderStatus.Complete)
                await _economicService.HandleOrderCompletedAsync(order);
        }

        public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
        {
            if (eventMessage.Shipment is null) return;
            // Both shipment events resolve the order the same way and then call the same shipped
            // handler on the service.
            var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
            await _economicService.HandleOrderShippedAsync(order);
        }

        public async Task HandleEventAsync(ShipmentDeliveredEvent eventMessage)
        {
            if (eventMessage.Shipment is null) return;
            var order = await _orderService.GetOrderByIdAsync(eventMessage.Shipment.OrderId);
            await _economicService.HandleOrderShippedAsync(order);
        }
    }
}
