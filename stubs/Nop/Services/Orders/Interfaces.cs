// Stand-in for the nopCommerce host: order, order processing, gift card and reward point services, written from the plug-in's calls and the host's needs.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace Nop.Services.Orders;

public partial interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);

    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);

    Task InsertOrderNoteAsync(OrderNote orderNote);

    /// <summary>
    /// Parses an order's tax rates string ("rate:value;rate:value;") into rate → tax
    /// </summary>
    SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr);

    /// <summary>
    /// Searches orders (not deleted), newest first; null or empty id lists match any status
    /// </summary>
    Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null,
        int pageIndex = 0, int pageSize = int.MaxValue);

    // the host's members

    Task InsertOrderAsync(Order order);

    Task UpdateOrderAsync(Order order);

    Task InsertOrderItemAsync(OrderItem orderItem);

    /// <summary>
    /// Adds a note to the order and returns it
    /// </summary>
    Task<OrderNote> AddOrderNoteAsync(Order order, string note);
}

public partial interface IOrderProcessingService
{
    bool CanMarkOrderAsPaid(Order order);

    Task MarkOrderAsPaidAsync(Order order);

    Task CancelOrderAsync(Order order, bool notifyCustomer);

    // the host's members: what the admin's order page and the checkout do

    /// <summary>
    /// Stores a new order with its items, notes it and publishes OrderPlacedEvent (then OrderPaidEvent when it is placed paid)
    /// </summary>
    Task PlaceOrderAsync(Order order, IList<OrderItem> orderItems);

    bool CanCancelOrder(Order order);

    bool CanShip(Order order);

    /// <summary>
    /// Creates a sent shipment of the whole order, sets it shipped and publishes ShipmentSentEvent
    /// </summary>
    Task<Shipment> ShipAsync(int orderId);

    bool CanDeliver(Order order);

    /// <summary>
    /// Sets the order's sent shipment delivered and publishes ShipmentDeliveredEvent
    /// </summary>
    Task<Shipment> DeliverAsync(int orderId);

    /// <summary>
    /// Sets the order complete (the admin's status change) and publishes OrderStatusChangedEvent
    /// </summary>
    Task CompleteAsync(int orderId);

    bool CanRefundOffline(Order order);

    /// <summary>
    /// Refunds what is left of the order's total offline and publishes OrderRefundedEvent
    /// </summary>
    Task RefundOfflineAsync(Order order);

    bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);

    /// <summary>
    /// Refunds part of the order's total offline and publishes OrderRefundedEvent
    /// </summary>
    Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
}

public partial interface IGiftCardService
{
    Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);

    Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);

    // the host's members

    Task InsertGiftCardAsync(GiftCard giftCard);

    Task InsertGiftCardUsageHistoryAsync(GiftCardUsageHistory giftCardUsageHistory);
}

public partial interface IRewardPointService
{
    Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId);
}
