// Stand-in for the nopCommerce host: orders, their items and notes, gift cards and reward points over their tables.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public partial class OrderService : IOrderService
{
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;

    public OrderService(IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
    }

    public virtual Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

    public virtual Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds) =>
        _orderRepository.GetByIdsAsync(orderIds ?? []);

    public virtual Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
        _orderItemRepository.GetAllAsync(query => query.Where(item => item.OrderId == orderId).OrderBy(item => item.Id));

    public virtual Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
        _orderNoteRepository.GetAllAsync(query => query.Where(note => note.OrderId == orderId).OrderBy(note => note.Id));

    public virtual Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);

    /// <summary>
    /// Parses "rate:tax;rate:tax;" (invariant numbers) into rate → tax; unreadable parts are skipped, a repeated rate adds up
    /// </summary>
    public virtual SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
    {
        var taxRates = new SortedDictionary<decimal, decimal>();
        if (string.IsNullOrWhiteSpace(taxRatesStr))
            return taxRates;

        foreach (var part in taxRatesStr.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var values = part.Split(':', StringSplitOptions.TrimEntries);
            if (values.Length != 2
                || !decimal.TryParse(values[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var rate)
                || !decimal.TryParse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var tax))
                continue;

            // A repeated rate adds up here, whereas nopCommerce keeps the first value and skips
            // the repeat.
            taxRates[rate] = taxRates.TryGetValue(rate, out var sum) ? sum + tax : tax;
        }

        return taxRates;
    }

    public virtual Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var orderStatusIds = osIds?.Count > 0 ? osIds : null;
        var paymentStatusIds = psIds?.Count > 0 ? psIds : null;
        var shippingStatusIds = ssIds?.Count > 0 ? ssIds : null;

        return _orderRepository.GetAllPagedAsync(query =>
        {
            query = query.Where(order => !order.Deleted);
            if (storeId > 0)
                query = query.Where(order => order.StoreId == storeId);
            if (createdFromUtc.HasValue)
                query = query.Where(order => order.CreatedOnUtc >= createdFromUtc.Value);
            if (createdToUtc.HasValue)
                query = query.Where(order => order.CreatedOnUtc <= createdToUtc.Value);
            if (orderStatusIds != null)
                query = query.Where(order => orderStatusIds.Contains(order.OrderStatusId));
            if (paymentStatusIds != null)
                query = query.Where(order => paymentStatusIds.Contains(order.PaymentStatusId));
            if (shippingStatusIds != null)
                query = query.Where(order => shippingStatusIds.Contains(order.ShippingStatusId));

            return query.OrderByDescending(order => order.CreatedOnUtc).ThenByDescending(order => order.Id);
        }, pageIndex, pageSize);
    }

    /// <summary>
    /// The guid, the creation date and the custom order number (the plain id) are filled here,
    /// whereas nopCommerce's InsertOrderAsync only inserts and its order processing sets these
    /// values.
    /// </summary>
    public virtual async Task InsertOrderAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.OrderGuid == Guid.Empty)
            order.OrderGuid = Guid.NewGuid();
        if (order.CreatedOnUtc == default)
            order.CreatedOnUtc = DateTime.UtcNow;

        await _orderRepository.InsertAsync(order);

        if (string.IsNullOrEmpty(order.CustomOrderNumber))
        {
            order.CustomOrderNumber = order.Id.ToString(CultureInfo.InvariantCulture);
            await _orderRepository.UpdateAsync(order);
        }
    }

    public virtual Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

    public virtual Task InsertOrderItemAsync(OrderItem orderItem)
    {
        ArgumentNullException.ThrowIfNull(orderItem);
        if (orderItem.OrderItemGuid == Guid.Empty)
            orderItem.OrderItemGuid = Guid.NewGuid();

        return _orderItemRepository.InsertAsync(orderItem);
    }

    public virtual async Task<OrderNote> AddOrderNoteAsync(Order order, string note)
    {
        var orderNote = new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        };
        await InsertOrderNoteAsync(orderNote);

        return orderNote;
    }
}

public partial class GiftCardService : IGiftCardService
{
    private readonly IRepository<GiftCard> _giftCardRepository;
    private readonly IRepository<GiftCardUsageHistory> _giftCardUsageHistoryRepository;

    public GiftCardService(IRepository<GiftCard> giftCardRepository,
        IRepository<GiftCardUsageHistory> giftCardUsageHistoryRepository)
    {
        _giftCardRepository = giftCardRepository;
        _giftCardUsageHistoryRepository = giftCardUsageHistoryRepository;
    }

    public virtual Task<GiftCard> GetGiftCardByIdAsync(int giftCardId) => _giftCardRepository.GetByIdAsync(giftCardId);

    public virtual Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return _giftCardUsageHistoryRepository.GetAllAsync(query => query
            .Where(history => history.UsedWithOrderId == order.Id).OrderBy(history => history.Id));
    }

    public virtual Task InsertGiftCardAsync(GiftCard giftCard) => _giftCardRepository.InsertAsync(giftCard);

    public virtual Task InsertGiftCardUsageHistoryAsync(GiftCardUsageHistory giftCardUsageHistory) =>
        _giftCardUsageHistoryRepository.InsertAsync(giftCardUsageHistory);
}

public partial class RewardPointService : IRewardPointService
{
    private readonly IRepository<RewardPointsHistory> _rewardPointsHistoryRepository;

    public RewardPointService(IRepository<RewardPointsHistory> rewardPointsHistoryRepository)
    {
        _rewardPointsHistoryRepository = rewardPointsHistoryRepository;
    }

    public virtual Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId) =>
        _rewardPointsHistoryRepository.GetByIdAsync(rewardPointsHistoryId);
}
