// Example host: the plainest order pages - order list, order page with its shipment form (tracking number,
// "sent") and cancel button; publishes ShipmentTrackingNumberSetEvent / ShipmentSentEvent as the shop does,
// and cancels through IOrderProcessingService (which publishes OrderStatusChangedEvent).
using Example.Areas.Admin.Models;
using LinqToDB;
using LinqToDB.Async;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Controllers;

namespace Example.Areas.Admin.Controllers;

/// <summary>
/// Order pages that work mostly on repositories. A shipment always holds every order item at its
/// full quantity, and shipping changes are written as order notes and published as events.
/// </summary>
public class OrderController : BaseAdminController
{
    private readonly IEventPublisher _eventPublisher;
    private readonly INotificationService _notificationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<Shipment> _shipmentRepository;
    private readonly IRepository<ShipmentItem> _shipmentItemRepository;

    public OrderController(IEventPublisher eventPublisher,
        INotificationService notificationService,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository,
        IRepository<Product> productRepository,
        IRepository<Shipment> shipmentRepository,
        IRepository<ShipmentItem> shipmentItemRepository)
    {
        _eventPublisher = eventPublisher;
        _notificationService = notificationService;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
        _productRepository = productRepository;
        _shipmentRepository = shipmentRepository;
        _shipmentItemRepository = shipmentItemRepository;
    }

    /// <summary>
    /// Marks the shipment sent and the order shipped, and announces it
    /// </summary>
    private async Task ShipAsync(Order order, Shipment shipment)
    {
        // The shipment is saved first, then the order is set to Shipped whatever its other
        // shipments are, then a note is added. The event comes last, so handlers see the saved
        // state. Only Ship checks ShippedDateUtc; AddShipment calls this for a shipment it has
        // just created.
        shipment.ShippedDateUtc = DateTime.UtcNow;
        await _shipmentRepository.UpdateAsync(shipment);

        order.ShippingStatus = ShippingStatus.Shipped;
        await _orderService.UpdateOrderAsync(order);
        // The note can quote shipment.Id because the shipment was inserted earlier.
        await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = $"Shipment #{shipment.Id} has been sent", CreatedOnUtc = DateTime.UtcNow });

        await _eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
    }

    public async Task<IActionResult> List()
    {
        // Newest orders first; flagged-deleted orders are left out.
        var orders = await _orderRepository.Table.Where(order => !order.Deleted).OrderByDescending(order => order.Id).ToListAsync();

        return View(orders);
    }

    public async Task<IActionResult> Edit(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order is null || order.Deleted)
            return RedirectToAction(nameof(List));

        var model = new OrderModel { Id = order.Id, Order = order };
        // Each item's product is loaded on its own. A missing product shows as "#" and its id, for
        // example "#42".
        foreach (var item in await _orderItemRepository.Table.Where(item => item.OrderId == id).ToListAsync())
            model.Items.Add((item, (await _productRepository.GetByIdAsync(item.ProductId))?.Name ?? $"#{item.ProductId}"));
        model.Shipments = await _shipmentRepository.Table.Where(shipment => shipment.OrderId == id).OrderBy(shipment => shipment.Id).ToListAsync();
        model.Notes = await _orderNoteRepository.Table.Where(note => note.OrderId == id).OrderBy(note => note.Id).ToListAsync();

        return View(model);
    }

    /// <summary>
    /// Adds a shipment of all the order's items, with its tracking number; "ship" sends it at once
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> AddShipment(int id, string trackingNumber, bool ship)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order is null || order.Deleted)
            return RedirectToAction(nameof(List));

        // The tracking number is trimmed and stays null when none was posted. A number of only
        // spaces becomes an empty string, which counts as no number below.
        var shipment = new Shipment
        {
            OrderId = order.Id,
            TrackingNumber = trackingNumber?.Trim(),
            CreatedOnUtc = DateTime.UtcNow
        };
        await _shipmentRepository.InsertAsync(shipment);
        // Adds one shipment item per order item with the item's whole quantity; an order with no
        // items gets an empty shipment.
        foreach (var item in await _orderItemRepository.Table.Where(item => item.OrderId == id).ToListAsync())
            await _shipmentItemRepository.InsertAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = item.Quantity });

        await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = $"Shipment #{shipment.Id} has been added", CreatedOnUtc = DateTime.UtcNow });

        // The event is published only for a non-empty number and before ShipAsync, so the tracking
        // event precedes the sent event.
        if (!string.IsNullOrEmpty(shipment.TrackingNumber))
            await _eventPublisher.PublishAsync(new ShipmentTrackingNumberSetEvent(shipment));

        if (ship)
            await ShipAsync(order, shipment);

        _notificationService.SuccessNotification("The shipment has been added.");

        return RedirectToAction(nameof(Edit), new { id });
    }

    [HttpPost]
    public async Task<IActionResult> SetTrackingNumber(int shipmentId, string trackingNumber)
    {
        // Clearing the number saves it but publishes nothing, while saving the same number again
        // publishes again.
        var shipment = await _shipmentRepository.GetByIdAsync(shipmentId);
        if (shipment is null)
            return RedirectToAction(nameof(List));

        shipment.TrackingNumber = trackingNumber?.Trim();
        await _shipmentRepository.UpdateAsync(shipment);
        if (!string.IsNullOrEmpty(shipment.TrackingNumber))
            await _eventPublisher.PublishAsync(new ShipmentTrackingNumberSetEvent(shipment));

        _notificationService.SuccessNotification("The tracking number has been set.");

        // Goes back to the page of the order the shipment belongs to.
        return RedirectToAction(nameof(Edit), new { id = shipment.OrderId });
    }

    [HttpPost]
    public async Task<IActionResult> Ship(int shipmentId)
    {
        var shipment = await _shipmentRepository.GetByIdAsync(shipmentId);
        if (shipment is null)
            return RedirectToAction(nameof(List));

        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
        // A shipment already sent, or one whose order cannot be loaded, is left unchanged without
        // a message; the redirect happens either way.
        if (order is not null && !shipment.ShippedDateUtc.HasValue)
        {
            await ShipAsync(order, shipment);
            _notificationService.SuccessNotification("The shipment has been sent.");
        }

        return RedirectToAction(nameof(Edit), new { id = shipment.OrderId });
    }

    [HttpPost]
    public async Task<IActionResult> Cancel(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order is null || order.Deleted)
            return RedirectToAction(nameof(List));

        // Any exception from the service ends the request before the success notification.
        await _orderProcessingService.CancelOrderAsync(order, false);
        _notificationService.SuccessNotification("The order has been cancelled.");

        return RedirectToAction(nameof(Edit), new { id });
    }
}
