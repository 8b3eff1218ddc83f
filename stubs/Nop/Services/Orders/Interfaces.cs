// Stand-in for the nopCommerce host: order, order processing, gift card and reward point services, written from the plug-in's calls.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;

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
}

public partial interface IOrderProcessingService
{
    bool CanMarkOrderAsPaid(Order order);

    Task MarkOrderAsPaidAsync(Order order);

    Task CancelOrderAsync(Order order, bool notifyCustomer);
}

public partial interface IGiftCardService
{
    Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);

    Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
}

public partial interface IRewardPointService
{
    Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId);
}
