// Stand-in for the nopCommerce host: shipments, shipping statuses and shipment events, written from the plug-in's calls.
namespace Nop.Core.Domain.Shipping;

public partial class Shipment : BaseEntity
{
    public int OrderId { get; set; }
    public DateTime? ShippedDateUtc { get; set; }
    public DateTime? DeliveryDateUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public enum ShippingStatus
{
    ShippingNotRequired = 10,
    NotYetShipped = 20,
    PartiallyShipped = 25,
    Shipped = 30,
    Delivered = 40
}

public partial class ShipmentSentEvent
{
    public ShipmentSentEvent(Shipment shipment) => Shipment = shipment;
    public Shipment Shipment { get; }
}

public partial class ShipmentDeliveredEvent
{
    public ShipmentDeliveredEvent(Shipment shipment) => Shipment = shipment;
    public Shipment Shipment { get; }
}
