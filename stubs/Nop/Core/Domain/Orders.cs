// Stand-in for the nopCommerce host: orders, their items, notes, gift cards, statuses and events, written from the plug-in's calls.
namespace Nop.Core.Domain.Orders;

using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;

public partial class Order : BaseEntity
{
    /// <summary>
    /// nopCommerce's Order also carries fields such as the customer's IP, the tax display type and
    /// card details, while this stub has only the properties listed here.
    /// </summary>
    public Guid OrderGuid { get; set; }
    public int StoreId { get; set; }
    public int CustomerId { get; set; }
    public int BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }
    public int? PickupAddressId { get; set; }
    public bool PickupInStore { get; set; }
    public int OrderStatusId { get; set; }
    public int ShippingStatusId { get; set; }
    public int PaymentStatusId { get; set; }
    public string PaymentMethodSystemName { get; set; }
    public string CustomerCurrencyCode { get; set; }
    public decimal CurrencyRate { get; set; }
    public string VatNumber { get; set; }
    public decimal OrderSubtotalInclTax { get; set; }
    public decimal OrderSubtotalExclTax { get; set; }
    public decimal OrderSubTotalDiscountInclTax { get; set; }
    public decimal OrderSubTotalDiscountExclTax { get; set; }
    public decimal OrderShippingInclTax { get; set; }
    public decimal OrderShippingExclTax { get; set; }
    public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
    public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
    public string TaxRates { get; set; }
    public decimal OrderTax { get; set; }
    public decimal OrderDiscount { get; set; }
    public decimal OrderTotal { get; set; }
    public decimal RefundedAmount { get; set; }
    public int? RedeemedRewardPointsEntryId { get; set; }
    public string CheckoutAttributeDescription { get; set; }
    public int CustomerLanguageId { get; set; }
    public string AuthorizationTransactionId { get; set; }
    public string CaptureTransactionId { get; set; }
    public DateTime? PaidDateUtc { get; set; }
    public string ShippingMethod { get; set; }
    public bool Deleted { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public string CustomOrderNumber { get; set; }

    public OrderStatus OrderStatus
    {
        get => (OrderStatus)OrderStatusId;
        set => OrderStatusId = (int)value;
    }

    public PaymentStatus PaymentStatus
    {
        get => (PaymentStatus)PaymentStatusId;
        set => PaymentStatusId = (int)value;
    }

    public ShippingStatus ShippingStatus
    {
        get => (ShippingStatus)ShippingStatusId;
        set => ShippingStatusId = (int)value;
    }
}

public partial class OrderItem : BaseEntity
{
    /// <summary>
    /// nopCommerce's OrderItem also has discount, download, weight and rental fields, which this
    /// stub leaves out.
    /// </summary>
    public Guid OrderItemGuid { get; set; }
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPriceInclTax { get; set; }
    public decimal UnitPriceExclTax { get; set; }
    public decimal PriceInclTax { get; set; }
    public decimal PriceExclTax { get; set; }
    public string AttributeDescription { get; set; }
    public string AttributesXml { get; set; }
}

public partial class OrderNote : BaseEntity
{
    public int OrderId { get; set; }
    public string Note { get; set; }
    public int DownloadId { get; set; }
    public bool DisplayToCustomer { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public partial class GiftCard : BaseEntity
{
    /// <summary>
    /// nopCommerce's GiftCard also records its type, its recipient and sender, and the order item
    /// it was bought with, while this stub keeps only these four values.
    /// </summary>
    public decimal Amount { get; set; }
    public bool IsGiftCardActivated { get; set; }
    public string GiftCardCouponCode { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public partial class GiftCardUsageHistory : BaseEntity
{
    public int GiftCardId { get; set; }
    public int UsedWithOrderId { get; set; }
    public decimal UsedValue { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public enum OrderStatus
{
    Pending = 10,
    Processing = 20,
    Complete = 30,
    Cancelled = 40
}

public partial class OrderPlacedEvent
{
    public OrderPlacedEvent(Order order) => Order = order;
    public Order Order { get; }
}

public partial class OrderPaidEvent
{
    public OrderPaidEvent(Order order) => Order = order;
    public Order Order { get; }
}

public partial class OrderRefundedEvent
{
    public OrderRefundedEvent(Order order, decimal amount)
    {
        Order = order;
        Amount = amount;
    }

    public Order Order { get; }
    public decimal Amount { get; }
}

public partial class OrderStatusChangedEvent
{
    public OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
    {
        Order = order;
        PreviousOrderStatus = previousOrderStatus;
    }

    public Order Order { get; }
    public OrderStatus PreviousOrderStatus { get; }
}
