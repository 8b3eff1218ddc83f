// Stand-in for the nopCommerce host: shipments over the Shipment table.
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

public partial class ShipmentService : IShipmentService
{
    private readonly IRepository<Shipment> _shipmentRepository;

    public ShipmentService(IRepository<Shipment> shipmentRepository)
    {
        _shipmentRepository = shipmentRepository;
    }

    /// <summary>
    /// Gets the order's shipments (shipped: true = sent ones, false = not yet sent, null = all); the host has no vendors
    /// </summary>
    public virtual Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, int vendorId = 0) =>
        _shipmentRepository.GetAllAsync(query => query
            .Where(shipment => shipment.OrderId == orderId)
            .Where(shipment => shipped == null || (shipped.Value ? shipment.ShippedDateUtc != null : shipment.ShippedDateUtc == null))
            .OrderBy(shipment => shipment.CreatedOnUtc).ThenBy(shipment => shipment.Id));

    public virtual Task InsertShipmentAsync(Shipment shipment) => _shipmentRepository.InsertAsync(shipment);

    public virtual Task UpdateShipmentAsync(Shipment shipment) => _shipmentRepository.UpdateAsync(shipment);
}
