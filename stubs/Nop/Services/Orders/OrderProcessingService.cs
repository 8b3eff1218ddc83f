// Stand-in for the nopCommerce host: order processing (paid, shipped, delivered, complete, cancelled, refunded) with the events the host publishes.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Services.Shipping;

namespace Nop.Services.Orders;

/// <summary>
/// Changes orders the way the shop's order processing does and publishes its events
/// </summary>
public partial class OrderProcessingService : IOrderProcessingService
{
    private readonly IEventPublisher _eventPublisher;
    private readonly IOrderService _orderService;
    private readonly IShipmentService _shipmentService;

    public OrderProcessingService(IEventPublisher eventPublisher,
        IOrderService orderService,
        IShipmentService shipmentService)
    {
        _eventPublisher = eventPublisher;
        _orderService = orderService;
        _shipmentService = shipmentService;
    }

    protected virtual async Task<Order> GetOrderAsync(int orderId) =>
        await _orderService.GetOrderByIdAsync(orderId) ?? throw new ArgumentException($"No order found with the id {orderId}", nameof(orderId));

    /// <summary>
    /// Sets the order status; a change is noted and published as OrderStatusChangedEvent
    /// </summary>
    protected virtual async Task SetOrderStatusAsync(Order order, OrderStatus status)
    {
        var previousOrderStatus = order.OrderStatus;
        if (previousOrderStatus == status)
            return;

        order.OrderStatus = status;
        await _orderService.UpdateOrderAsync(order);
        await _orderService.AddOrderNoteAsync(order, $"Order status has been changed to {status}");

        await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previousOrderStatus));
    }

    /// <summary>
    /// Moves a pending order on to processing once it is paid, authorized or shipped,
    /// and completes a paid order that needs no shipping or has been delivered
    /// </summary>
    protected virtual async Task CheckOrderStatusAsync(Order order)
    {
        if (order.OrderStatus == OrderStatus.Pending
            && (order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid
                || order.ShippingStatus is ShippingStatus.PartiallyShipped or ShippingStatus.Shipped or ShippingStatus.Delivered))
            await SetOrderStatusAsync(order, OrderStatus.Processing);

        if (order.OrderStatus is not (OrderStatus.Cancelled or OrderStatus.Complete)
            && order.PaymentStatus == PaymentStatus.Paid
            && order.ShippingStatus is ShippingStatus.ShippingNotRequired or ShippingStatus.Delivered)
            await SetOrderStatusAsync(order, OrderStatus.Complete);
    }

    /// <summary>
    /// Notes and publishes a paid order
    /// </summary>
    protected virtual async Task ProcessOrderPaidAsync(Order order)
    {
        // Only the event is published here, whereas nopCommerce also sends its order-paid
        // notifications at this point.
        await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
    }

    /// <summary>
    /// Stores the order it is given as it stands, whereas nopCommerce's PlaceOrderAsync takes a
    /// payment request, builds the order from the cart, processes the payment and returns a result.
    /// </summary>
    public virtual async Task PlaceOrderAsync(Order order, IList<OrderItem> orderItems)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (order.OrderStatusId == 0)
            order.OrderStatus = OrderStatus.Pending;
        if (order.PaymentStatusId == 0)
            order.PaymentStatus = PaymentStatus.Pending;
        if (order.ShippingStatusId == 0)
            order.ShippingStatus = ShippingStatus.NotYetShipped;
        if (order.PaymentStatus == PaymentStatus.Paid && !order.PaidDateUtc.HasValue)
            order.PaidDateUtc = DateTime.UtcNow;

        await _orderService.InsertOrderAsync(order);
        foreach (var orderItem in orderItems ?? [])
        {
            orderItem.OrderId = order.Id;
            await _orderService.InsertOrderItemAsync(orderItem);
        }

        await _orderService.AddOrderNoteAsync(order, "Order placed");
        await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));

        await CheckOrderStatusAsync(order);
        if (order.PaymentStatus == PaymentStatus.Paid)
            await ProcessOrderPaidAsync(order);
    }

    public virtual bool CanMarkOrderAsPaid(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized;
    }

    public virtual async Task MarkOrderAsPaidAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (!CanMarkOrderAsPaid(order))
            throw new NopException("You can't mark this order as paid");

        order.PaymentStatus = PaymentStatus.Paid;
        order.PaidDateUtc = DateTime.UtcNow;
        await _orderService.UpdateOrderAsync(order);
        await _orderService.AddOrderNoteAsync(order, "Order has been marked as paid");

        await CheckOrderStatusAsync(order);
        if (order.PaymentStatus == PaymentStatus.Paid)
            await ProcessOrderPaidAsync(order);
    }

    public virtual bool CanCancelOrder(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return order.OrderStatus != OrderStatus.Cancelled;
    }

    /// <summary>
    /// notifyCustomer is ignored here, and only the status and a note change, whereas nopCommerce
    /// notifies the customer when asked, returns redeemed reward points and puts the items back in
    /// stock.
    /// </summary>
    public virtual async Task CancelOrderAsync(Order order, bool notifyCustomer)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (!CanCancelOrder(order))
            throw new NopException("Cannot do cancel for order.");

        await SetOrderStatusAsync(order, OrderStatus.Cancelled);
        await _orderService.AddOrderNoteAsync(order, "Order has been cancelled");
    }

    public virtual bool CanShip(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return order.OrderStatus != OrderStatus.Cancelled
            && order.ShippingStatus is ShippingStatus.NotYetShipped or ShippingStatus.PartiallyShipped;
    }

    public virtual async Task<Shipment> ShipAsync(int orderId)
    {
        var order = await GetOrderAsync(orderId);
        if (!CanShip(order))
            throw new NopException("This order cannot be shipped");

        var now = DateTime.UtcNow;
        var shipment = new Shipment { OrderId = order.Id, CreatedOnUtc = now, ShippedDateUtc = now };
        await _shipmentService.InsertShipmentAsync(shipment);

        order.ShippingStatus = ShippingStatus.Shipped;
        await _orderService.UpdateOrderAsync(order);
        await _orderService.AddOrderNoteAsync(order, $"Shipment #{shipment.Id.ToString(CultureInfo.InvariantCulture)} has been sent");

        await _eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
        await CheckOrderStatusAsync(order);

        return shipment;
    }

    public virtual bool CanDeliver(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return order.OrderStatus != OrderStatus.Cancelled
            && order.ShippingStatus is ShippingStatus.PartiallyShipped or ShippingStatus.Shipped;
    }

    public virtual async Task<Shipment> DeliverAsync(int orderId)
    {
        var order = await GetOrderAsync(orderId);
        if (!CanDeliver(order))
            throw new NopException("This order cannot be delivered");

        var shipment = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id, true))
            .LastOrDefault(item => !item.DeliveryDateUtc.HasValue)
            ?? throw new NopException("This order has no sent shipment to deliver");

        shipment.DeliveryDateUtc = DateTime.UtcNow;
        await _shipmentService.UpdateShipmentAsync(shipment);

        order.ShippingStatus = ShippingStatus.Delivered;
        await _orderService.UpdateOrderAsync(order);
        await _orderService.AddOrderNoteAsync(order, $"Shipment #{shipment.Id.ToString(CultureInfo.InvariantCulture)} has been delivered");

        await _eventPublisher.PublishAsync(new ShipmentDeliveredEvent(shipment));
        await CheckOrderStatusAsync(order);

        return shipment;
    }

    public virtual async Task CompleteAsync(int orderId)
    {
        var order = await GetOrderAsync(orderId);
        if (order.OrderStatus == OrderStatus.Cancelled)
            throw new NopException("A cancelled order cannot be completed");

        await SetOrderStatusAsync(order, OrderStatus.Complete);
    }

    /// <summary>
    /// A partially refunded order may be refunded in full here, for the remainder, whereas
    /// nopCommerce refuses a full offline refund once any amount has been refunded and accepts only
    /// the Paid status.
    /// </summary>
    public virtual bool CanRefundOffline(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return order.OrderTotal > decimal.Zero
            && order.OrderTotal - order.RefundedAmount > decimal.Zero
            && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;
    }

    public virtual async Task RefundOfflineAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (!CanRefundOffline(order))
            throw new NopException("You can't refund this order");

        await RefundAsync(order, order.OrderTotal - order.RefundedAmount);
    }

    public virtual bool CanPartiallyRefundOffline(Order order, decimal amountToRefund)
    {
        ArgumentNullException.ThrowIfNull(order);

        return amountToRefund > decimal.Zero
            && amountToRefund <= order.OrderTotal - order.RefundedAmount
            && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;
    }

    public virtual async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (!CanPartiallyRefundOffline(order, amountToRefund))
            throw new NopException("You can't partially refund (offline) this order");

        await RefundAsync(order, amountToRefund);
    }

    /// <summary>
    /// Adds the amount to the refunded amount, sets the payment status, notes and publishes the refund
    /// </summary>
    protected virtual async Task RefundAsync(Order order, decimal amountToRefund)
    {
        order.RefundedAmount += amountToRefund;
        order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        await _orderService.UpdateOrderAsync(order);

        var fully = order.PaymentStatus == PaymentStatus.Refunded;
        await _orderService.AddOrderNoteAsync(order,
            $"Order has been {(fully ? "refunded" : "partially refunded")} (offline). Amount = {amountToRefund.ToString("0.00", CultureInfo.InvariantCulture)}");

        await CheckOrderStatusAsync(order);
        await _eventPublisher.PublishAsync(new OrderRefundedEvent(order, amountToRefund));
    }
}
