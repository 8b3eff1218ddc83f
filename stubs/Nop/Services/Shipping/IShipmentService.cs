// Stand-in for the nopCommerce host: the shipment service, written from the plug-in's calls and the host's needs.
using Nop.Core.Domain.Shipping;

namespace Nop.Services.Shipping;

public partial interface IShipmentService
{
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, int vendorId = 0);

    // the host's members

    Task InsertShipmentAsync(Shipment shipment);

    Task UpdateShipmentAsync(Shipment shipment);
}
