// Stands in for nopCommerce's Nop.Services.Shipping.IShipmentService (the members the plug-in uses).
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

public partial interface IShipmentService
{
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, bool? readyForPickup = null, bool? delivered = null, int vendorId = 0);

    Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
}

public partial class ShipmentService : IShipmentService
{
    protected readonly IRepository<Shipment> _shipmentRepository;
    protected readonly IRepository<ShipmentItem> _shipmentItemRepository;

    public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
    {
        _shipmentRepository = shipmentRepository;
        _shipmentItemRepository = shipmentItemRepository;
    }

    /// <summary>
    /// The readyForPickup and vendorId arguments are ignored in this stub, unlike nopCommerce,
    /// which also filters shipments by ready-for-pickup date and by the vendor of the order items.
    /// </summary>
    public virtual async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, bool? readyForPickup = null, bool? delivered = null, int vendorId = 0)
    {
        var query = _shipmentRepository.Table.Where(shipment => shipment.OrderId == orderId);

        if (shipped.HasValue)
            query = query.Where(shipment => shipment.ShippedDateUtc.HasValue == shipped.Value);

        if (delivered.HasValue)
            query = query.Where(shipment => shipment.DeliveryDateUtc.HasValue == delivered.Value);

        return await query.OrderBy(shipment => shipment.CreatedOnUtc).ThenBy(shipment => shipment.Id).ToListAsync();
    }

    public virtual async Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId)
    {
        return await _shipmentItemRepository.Table.Where(item => item.ShipmentId == shipmentId).OrderBy(item => item.Id).ToListAsync();
    }
}
