/*
 * Applies a fresh checkout form to an imported order record and to its store order. The record's
 * marketplace status, fulfillment status, revision and update time are overwritten first, and the
 * old values are kept to detect changes. Changes become order notes. A new cancellation cancels
 * the store order if nothing has shipped yet. A fulfillment change to sent or picked-up marks the
 * order shipped and complete. A return adds a note. The record is saved on every path, including
 * when the store order is gone.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using CorePayments = Nop.Core.Domain.Payments;



namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    #region Imported order updates

    protected virtual async Task UpdateImportedOrderAsync(AllegroAccount account, AllegroOrder record, CheckoutForm form)
    {
        // These old values must be captured before the record is overwritten below. The change
        // checks and the address-date check compare against them.
        var previousStatus = record.AllegroStatus;
        var previousFulfillment = record.FulfillmentStatus;
        var previousUpdate = record.AllegroUpdatedAtUtc;

        record.AllegroStatus = form.Status;
        record.FulfillmentStatus = form.Fulfillment?.Status;
        // A null revision or an unparsable date leaves the stored value in place instead of
        // clearing it.
        record.Revision = CommonHelper.EnsureMaximumLength(form.Revision, 20) ?? record.Revision;
        record.AllegroUpdatedAtUtc = ParseDate(form.UpdatedAt) ?? record.AllegroUpdatedAtUtc;

        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // With no live store order there is nothing to annotate or cancel, so only the refreshed
        // record is persisted.
        if (order == null || order.Deleted)
        {
            await _allegroOrderService.UpdateAsync(record);
            return;
        }

        // Comparisons are case-insensitive, so a status that differs only in letter case does not
        // count as a change.
        var statusChanged = !string.Equals(previousStatus, form.Status, StringComparison.InvariantCultureIgnoreCase);
        var fulfillmentChanged = !string.Equals(previousFulfillment, form.Fulfillment?.Status, StringComparison.InvariantCultureIgnoreCase);
        if (statusChanged || fulfillmentChanged)
            await AddOrderNoteAsync(order.Id, $"Zmiana z Allegro: status {previousStatus}/{previousFulfillment} -> {form.Status}/{form.Fulfillment?.Status}.");

        var addressModifiedAt = ParseDate(form.Delivery?.Address?.ModifiedAt);
        // The address is reported only when it was modified after the last known marketplace
        // update. When no update time was stored before, the record's creation time is used
        // instead.
        if (addressModifiedAt.HasValue && addressModifiedAt.Value > (previousUpdate ?? record.CreatedOnUtc))
        {
            var address = form.Delivery.Address;
            var note = $"Adres wysyłki z Allegro: {address.FirstName} {address.LastName}, {address.CompanyName}, {address.Street}, " + $"{address.ZipCode} {address.City}, {address.CountryCode}, {address.PhoneNumber}".Replace("<br />", ", ");
            await AddOrderNoteAsync(order.Id, note);
        }

        // A cancellation arriving through this path always returns early, so the shipping and
        // return handling below never runs for it.
        if (statusChanged && string.Equals(form.Status, AllegroDefaults.StatusCancelled, StringComparison.InvariantCultureIgnoreCase))
        {
            record.TrackingStatus = AllegroTrackingStatus.NotRequired;
            // The record is saved before the cancellation attempt, so the tracking status sticks
            // even if cancelling the store order throws.
            await _allegroOrderService.UpdateAsync(record);

            if (order.OrderStatus == OrderStatus.Cancelled)
                return;

            // Only orders that have not left the warehouse are cancelled automatically. Shipped or
            // returned orders get a note for manual handling instead.
            if (order.ShippingStatus is ShippingStatus.NotYetShipped or ShippingStatus.ShippingNotRequired)
            {
                try
                {
                    await _orderProcessingService.CancelOrderAsync(order, notifyCustomer: true);
                    await AddOrderNoteAsync(order.Id, "Zamówienie anulowane na Allegro.");
                    await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Success, $"Zamówienie Allegro {record.CheckoutFormId} anulowane -> Zalletro {order.CustomOrderNumber}.", orderId: order.Id, sku: record.CheckoutFormId);
                }
                catch (Exception exception)
                {
                    await AddOrderNoteAsync(order.Id, $"Anulowanie zamówienia na Allegro nie powiodło się: {exception.Message}");
                    await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Warning, $"Zamówienie Allegro {record.CheckoutFormId} -> Zalletro {order.CustomOrderNumber}: nie anulowano: {exception.Message}", exception.ToString(), order.Id, sku: record.CheckoutFormId);
                }
            }
            else
            {
                await AddOrderNoteAsync(order.Id, "Zamówienie anulowane na Allegro. Sprawdź reklamację lub zwrot, ponieważ zamówienie w sklepie już zostało wysłane lub zwrócone.");
                await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Warning, $"Zamówienie Allegro {record.CheckoutFormId} -> Zalletro {order.CustomOrderNumber}: anulowane na Allegro, ale jest już wysłane/zwrócone.", orderId: order.Id, sku: record.CheckoutFormId);
            }

            return;
        }

        // The `is ... or ...` is a single pattern on ShippingStatus, so only not-yet-shipped or
        // partially shipped orders qualify. An order already tracked as sent or already cancelled
        // is left alone.
        if (fulfillmentChanged && IsSentStatus(form.Fulfillment?.Status) && record.TrackingStatus != AllegroTrackingStatus.Sent && order.OrderStatus != OrderStatus.Cancelled && order.ShippingStatus is ShippingStatus.NotYetShipped or ShippingStatus.PartiallyShipped)
        {
            order.ShippingStatus = ShippingStatus.Shipped;
            order.OrderStatus = OrderStatus.Complete;
            await _orderService.UpdateOrderAsync(order);
            record.TrackingStatus = AllegroTrackingStatus.NotRequired;
            await AddOrderNoteAsync(order.Id, "Zamówienie oznaczone jako wysłane zgodnie z fulfillment status w Allegro.");
            await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Success, $"Zamówienie Allegro {record.CheckoutFormId}: zaktualizowano shipping status z fulfillment.status={form.Fulfillment?.Status} -> Zalletro {order.CustomOrderNumber}.", orderId: order.Id, sku: record.CheckoutFormId);
        }

        if (fulfillmentChanged && string.Equals(form.Fulfillment?.Status, AllegroDefaults.FulfillmentReturned, StringComparison.InvariantCultureIgnoreCase))
            await AddOrderNoteAsync(order.Id, "Allegro raportuje zwrot. Sprawdź zwrot w panelu sklepu.");

        // Final save covers both the field refresh at the top and any tracking status set in the
        // shipping branch.
        await _allegroOrderService.UpdateAsync(record);
    }

    #endregion
}
