/*
 * Reacts to store events that concern Allegro orders and offers. Shipment-sent and tracking-number
 * events both hand the shipment to the manager's queue. A move of an order into Cancelled marks
 * its linked Allegro order as needing no tracking, then leaves an order note and a plugin log
 * entry asking for manual steps. Deleting a product logs, per account, how many of its offers are
 * still on Allegro. Each handler catches its own exceptions and routes them to LogErrorAsync, so a
 * failure here does not propagate into the code that raised the event.
 */
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Event consumers
/// </summary>
public class EventConsumers : IConsumer<ShipmentSentEvent>, IConsumer<ShipmentTrackingNumberSetEvent>,
    IConsumer<OrderStatusChangedEvent>, IConsumer<EntityDeletedEvent<Product>>
{
    #region Fields

    protected readonly ILogger _logger;
    protected readonly IOrderService _orderService;
    protected readonly AllegroAccountService _accountService;
    protected readonly AllegroListingService _listingService;
    protected readonly AllegroLogService _logService;
    protected readonly AllegroManager _allegroManager;
    protected readonly AllegroOrderService _allegroOrderService;

    #endregion

    #region Ctor

    public EventConsumers(ILogger logger,
        IOrderService orderService,
        AllegroAccountService accountService,
        AllegroListingService listingService,
        AllegroLogService logService,
        AllegroManager allegroManager,
        AllegroOrderService allegroOrderService)
    {
        _logger = logger;
        _orderService = orderService;
        _accountService = accountService;
        _listingService = listingService;
        _logService = logService;
        _allegroManager = allegroManager;
        _allegroOrderService = allegroOrderService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Prefixes the message with the plugin system name and appends the exception message. Its own
    /// try/catch means a failing logger is ignored as well.
    /// </summary>
    protected async Task LogErrorAsync(string message, Exception exception)
    {
        try
        {
            await _logger.ErrorAsync(AllegroDefaults.SystemName + ": " + message + " - " + exception.Message, exception);
        }
        catch
        {
        }
    }

    #endregion

    #region Handle events

    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        try
        {
            // Sending a shipment and setting its tracking number both go through the same queueing
            // call.
            await _allegroManager.QueueShipmentAsync(eventMessage.Shipment);
        }
        catch (Exception exception)
        {
            // If the event carries no shipment, the null-conditional leaves the id out of the
            // message rather than throwing.
            await LogErrorAsync("Error queueing shipment notification for shipment " +
                eventMessage.Shipment?.Id, exception);
        }
    }

    public async Task HandleEventAsync(ShipmentTrackingNumberSetEvent eventMessage)
    {
        try
        {
            await _allegroManager.QueueShipmentAsync(eventMessage.Shipment);
        }
        catch (Exception exception)
        {
            await LogErrorAsync("Error queueing tracking number change for shipment " +
                eventMessage.Shipment?.Id, exception);
        }
    }

    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        var order = eventMessage.Order;
        // Only a transition into Cancelled is handled. Processing to Cancelled continues, but
        // Cancelled to Cancelled, or any change to another status, returns at once.
        if (order == null || order.OrderStatus != OrderStatus.Cancelled ||
            eventMessage.PreviousOrderStatus == OrderStatus.Cancelled)
            return;

        try
        {
            var allegroOrder = await _allegroOrderService.GetByOrderIdAsync(order.Id);
            // Orders with no Allegro record, or whose Allegro status already equals the cancelled
            // status ignoring case, are left alone.
            if (allegroOrder == null ||
                string.Equals(allegroOrder.AllegroStatus, AllegroDefaults.StatusCancelled, StringComparison.InvariantCultureIgnoreCase))
                return;

            // The status is saved before the note and log entry are written, so if those later
            // steps fail, the change is still kept and only the error is logged.
            allegroOrder.TrackingStatus = AllegroTrackingStatus.NotRequired;
            await _allegroOrderService.UpdateAsync(allegroOrder);

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = "Allegro cancellation processing deferred for manual review (id: " +
                    allegroOrder.CheckoutFormId + ")",
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });

            var account = await _accountService.GetAccountByIdAsync(allegroOrder.AccountId);

            // Logged at Success level under the order-import type. The checkout form id goes in
            // the sku slot and productId is 0.
            await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Success,
                "Order " + order.CustomOrderNumber + " cancelled, changes to Allegro order " +
                allegroOrder.CheckoutFormId + " require additional manual steps", null,
                orderId: order.Id, productId: 0, sku: allegroOrder.CheckoutFormId);
        }
        catch (Exception exception)
        {
            await LogErrorAsync("Error handling order status change for order " + order.Id, exception);
        }
    }

    public async Task HandleEventAsync(EntityDeletedEvent<Product> eventMessage)
    {
        var product = eventMessage.Entity;
        if (product == null)
            return;

        try
        {
            // Only listings in these four statuses are counted, and listings in any other status
            // are ignored.
            var listings = (await _listingService.GetListingsByProductAsync(product.Id))
                .Where(listing =>
                    listing.Status is AllegroListingStatus.Submitted or AllegroListingStatus.Active
                        or AllegroListingStatus.Inactive or AllegroListingStatus.Ended).ToList();

            // One log entry per account. For example, three listings split 2 and 1 across accounts
            // 1 and 2 give two entries with counts 2 and 1. Each entry records the sku of the
            // first listing in its group.
            foreach (var group in listings.GroupBy(listing => listing.AccountId))
            {
                var account = await _accountService.GetAccountByIdAsync(group.Key);

                await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Success,
                    "Marketplace product " + product.Name + " was deleted but " + group.Count() +
                    " offer(s) are still active on Allegro, use the \"End offer\" operation to remove them manually", null,
                    orderId: 0, productId: product.Id, sku: group.First().Sku);
            }
        }
        catch (Exception exception)
        {
            await LogErrorAsync("Error checking Allegro offers for product " + product.Id, exception);
        }
    }

    #endregion
}
