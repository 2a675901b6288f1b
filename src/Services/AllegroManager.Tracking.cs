/*
 * Uploads the tracking numbers of shop orders imported from Allegro. QueueShipmentAsync marks an
 * order record Pending once one of its shipments is shipped. SendTrackingAsync holds trackingGate
 * for a whole run, picks the due records of each account and passes each to
 * SendOrderTrackingAsync. That method posts one Allegro shipment per shipped shop shipment with
 * its matching line items, then marks the shipment and those items as sent so later runs skip
 * them. Once every item is sent, it sets the Allegro fulfillment status and the record's status to
 * Sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Marketplace.Allegro.Services
{
    public partial class AllegroManager
    {
		/// <summary>
		/// Returns the number of shipments Allegro accepted and the error, if any. An error stops
		/// the remaining shipments of this order and hands the record to FailTrackingAsync.
		/// </summary>
		protected virtual async Task<(int Sent, string Error)> SendOrderTrackingAsync(AllegroAccount account, AllegroOrder record)
		{
			var order = await _orderService.GetOrderByIdAsync(record.OrderId);
			// Missing, deleted or cancelled shop orders need no tracking. NotRequired keeps them
			// out of GetOrdersForTrackingAsync, which selects only Pending and Failed records.
			if (order is null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
			{
				record.TrackingStatus = AllegroTrackingStatus.NotRequired;
				await _allegroOrderService.UpdateAsync(record);
				return (0, null);
			}
			var items = await _allegroOrderService.GetItemsAsync(record.Id);
			// Keyed by shop order item. If several Allegro items point to the same order item,
			// only the first is used, which is the lowest Id because GetItemsAsync sorts by Id.
			var itemsByOrderItem = items.GroupBy(item => item.OrderItemId).ToDictionary(group => group.Key, group => group.First());
			// Only shipments with a shipped date count, lowest Id first, so waybills are posted in
			// the order the shipments were created.
			var shipments = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
				.Where(shipment => shipment.ShippedDateUtc.HasValue)
				.OrderBy(shipment => shipment.Id).ToList();

			var sent = 0;
			string error = null;
			foreach (var shipment in shipments)
			{
				// Any non-empty marker, either a timestamp or "Not possible", means this shipment
				// was handled before.
				var alreadySentWaybill = await _genericAttributeService.GetAttributeAsync<string>(shipment, AllegroDefaults.ShipmentTrackingSentAttribute);
				if (!string.IsNullOrEmpty(alreadySentWaybill))
				{
					continue;
				}

				// The shipment gets no marker, so it is checked again the next time this record is
				// processed.
				if (string.IsNullOrWhiteSpace(shipment.TrackingNumber))
				{
					await _logService.LogAsync(account, AllegroLogType.Tracking, AllegroLogLevel.Warning,
						$"Shipment #{shipment.Id} of order {order.CustomOrderNumber} has not got a tracking number yet.",
						orderId: order.Id, sku: record.CheckoutFormId);
					continue;
				}

				var lineItems = new List<AllegroOrderItem>();
				var shipmentItems = await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id);
				foreach (var shipmentItem in shipmentItems)
				{
					// Skips shop items not bought in this Allegro order, items already sent, items
					// without an Allegro line item id, and repeats when a shipment lists the same
					// order item twice.
					if (!itemsByOrderItem.TryGetValue(shipmentItem.OrderItemId, out var allegroItem) ||
						allegroItem.Sent ||
						string.IsNullOrEmpty(allegroItem.LineItemId) ||
						lineItems.Contains(allegroItem))
					{
						continue;
					}

					lineItems.Add(allegroItem);
				}

				// The "Not possible" marker stops this shipment from being examined again, since
				// it has nothing to post.
				if (!lineItems.Any())
				{
					await _genericAttributeService.SaveAttributeAsync(shipment,
						AllegroDefaults.ShipmentTrackingSentAttribute, "Not possible");
					await _logService.LogAsync(account, AllegroLogType.Tracking, AllegroLogLevel.Warning,
						$"Shipment #{shipment.Id} of order {order.CustomOrderNumber} does not contain any products from this Allegro offer.",
						orderId: order.Id, sku: record.CheckoutFormId);
					continue;
				}

				var (carrierId, carrierName) = ResolveCarrier(account, order);
				// Trimmed and cut to MaxWaybillLength; the same shortened value appears in the
				// note and the logs.
				var waybill = CommonHelper.EnsureMaximumLength(shipment.TrackingNumber.Trim(), AllegroDefaults.MaxWaybillLength);
				var response = await _allegroHttpClient.AddShipmentAsync(account, record.CheckoutFormId,
					new ShipmentRequest
					{
						CarrierId = carrierId,
						Waybill = waybill,
						CarrierName = carrierName,
						LineItems = lineItems.Select(item => new IdReference(item.LineItemId)).ToList()
					});
				// A rejected waybill ends the loop, and nothing of this shipment is marked. The
				// next retry posts it again, and later shipments wait until then.
				if (!response.IsSuccess)
				{
					error = $"Shipment #{shipment.Id}: {response.Error}";
					await _logService.LogAsync(account, AllegroLogType.Tracking, AllegroLogLevel.Error,
						$"Waybill {waybill} for order {order.CustomOrderNumber} was rejected: {response.Error}",
						response.FormatDetails(), order.Id, sku: record.CheckoutFormId);
					break;
				}

				// This acceptance time is the marker checked at the start of the loop.
				await _genericAttributeService.SaveAttributeAsync(shipment, AllegroDefaults.ShipmentTrackingSentAttribute,
					DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
				foreach (var item in lineItems)
				{
					item.Sent = true;
					await _allegroOrderService.UpdateItemAsync(item);
				}

				// sent counts accepted shipments, not items.
				sent++;
				// carrierName may be null, in which case the note shows the carrier id.
				await AddOrderNoteAsync(order.Id,
					$"Shipment #{shipment.Id} sent via {carrierName ?? carrierId}, waybill {waybill}.");
				await _logService.LogAsync(account, AllegroLogType.Tracking, AllegroLogLevel.Success,
					$"Waybill {waybill} ({carrierId}) for order {order.CustomOrderNumber} ({lineItems.Count} items) added.",
					response.FormatDetails(), order.Id, sku: record.CheckoutFormId);
			}

			// Shipments accepted before the failing one keep their markers and item flags, so a
			// retry does not post them twice.
			if (!string.IsNullOrEmpty(error))
			{
				await FailTrackingAsync(record, error);
				return (sent, error);
			}

			// Without an error, the retry bookkeeping is cleared even if no shipment was posted in
			// this call.
			record.TrackingAttempts = 0;
			record.NextTrackingAttemptOnUtc = null;
			record.LastError = null;
			// items holds the objects flagged in the loop above, so shipments accepted in this run
			// count. A record with no Allegro items never reaches Sent.
			if (items.Any() && items.All(item => item.Sent))
			{
				// If Allegro refuses the fulfillment status, the record fails although all
				// waybills are posted. Because the items stay flagged, a retry only repeats this
				// call.
				var (fulfillmentError, fulfillmentDetails) = await SetFulfillmentStatusAsync(account, record, AllegroDefaults.FulfillmentSent);
				if (!string.IsNullOrEmpty(fulfillmentError))
				{
					error = $"Fulfillment status: {fulfillmentError}";
					await _logService.LogAsync(account, AllegroLogType.Tracking, AllegroLogLevel.Warning,
						$"Status SENT for Allegro order {record.CheckoutFormId} was not accepted: {fulfillmentError}", fulfillmentDetails,
						order.Id, sku: record.CheckoutFormId);
					await FailTrackingAsync(record, error);
					return (sent, error);
				}

				record.TrackingStatus = AllegroTrackingStatus.Sent;
				await AddOrderNoteAsync(order.Id, "All products of the order have been sent to Allegro.");
			}
			else
			{
				// GetOrdersForTrackingAsync does not select this status, so the record rests until
				// QueueShipmentAsync sets it to Pending again.
				record.TrackingStatus = AllegroTrackingStatus.WaitingForShipment;
			}

			await _allegroOrderService.UpdateAsync(record);
			return (sent, null);
		}

		public virtual async Task QueueShipmentAsync(Shipment shipment)
		{
			if (shipment?.ShippedDateUtc is null)
			{
				return;
			}

			var record = await _allegroOrderService.GetByOrderIdAsync(shipment.OrderId);
			// NotRequired and Sent are final. Records in any other status are queued again by a
			// new shipment.
			if (record is null || record.TrackingStatus == AllegroTrackingStatus.NotRequired ||
				record.TrackingStatus == AllegroTrackingStatus.Sent)
			{
				return;
			}

			var account = await _accountService.GetAccountByIdAsync(record.AccountId);
			if (account is null || !account.UploadTracking)
			{
				return;
			}

			// Clearing the attempts and the next-attempt time makes a previously failed record due
			// on the next run.
			record.TrackingStatus = AllegroTrackingStatus.Pending;
			record.TrackingAttempts = 0;
			record.NextTrackingAttemptOnUtc = null;
			await _allegroOrderService.UpdateAsync(record);
		}

		/// <summary>
		/// accountId limits the run to one account. waitForRun makes a manual run wait up to
		/// ManualRunWait for a run in progress instead of returning IsBusy at once.
		/// </summary>
		public virtual async Task<AllegroRunResult> SendTrackingAsync(int? accountId = null, bool waitForRun = false)
		{
			var result = new AllegroRunResult();
			// With a zero timeout, a run already in progress makes this call return immediately
			// with IsBusy set.
			if (!await trackingGate.WaitAsync(waitForRun ? AllegroDefaults.ManualRunWait : TimeSpan.Zero))
			{
				result.IsBusy = true;
				return result;
			}

			try
			{
				// A license error stops the run before any account is processed; the finally block
				// still releases the gate.
				var licenseError = await CheckLicenseAsync();
				if (!string.IsNullOrEmpty(licenseError))
				{
					result.Errors.Add(licenseError);
					return result;
				}

				// Accounts are filtered by UploadTracking, so accounts with uploading turned off
				// are not contacted.
				var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadTracking);
				foreach (var account in accounts)
				{
					try
					{
						// At most TrackingBatchSize due records per account per run; the rest wait
						// for a later run.
						var records = await _allegroOrderService.GetOrdersForTrackingAsync(account.Id, DateTime.UtcNow,
							AllegroDefaults.TrackingBatchSize);
						if (!records.Any())
						{
							continue;
						}

						// The connection is checked only when the account has something to send.
						var connectionError = await EnsureConnectionAsync(account, AllegroLogType.Tracking);
						if (!string.IsNullOrEmpty(connectionError))
						{
							result.Errors.Add($"{account.Name}: {connectionError}");
							continue;
						}

						foreach (var record in records)
						{
							// Every record counts as processed and ends in exactly one of Failed,
							// Succeeded (at least one shipment accepted) or Skipped.
							result.Processed++;
							try
							{
								var outcome = await SendOrderTrackingAsync(account, record);
								if (!string.IsNullOrEmpty(outcome.Error))
								{
									result.Failed++;
								}
								else if (outcome.Sent > 0)
								{
									result.Succeeded++;
								}
								else
								{
									result.Skipped++;
								}
							}
							catch (Exception exception)
							{
								// An exception from one record fails only that record, and the
								// loop goes on with the next one.
								result.Failed++;
								await FailTrackingAsync(record, exception.Message);
								await _logService.LogAsync(account, AllegroLogType.Tracking, AllegroLogLevel.Error,
									$"An error has occurred while sending tracking of Allegro order {record.CheckoutFormId}: {exception.Message}",
									exception.ToString(), record.OrderId, sku: record.CheckoutFormId);
							}
						}
					}
					catch (Exception exception)
					{
						// An error outside a single record, such as while loading records or
						// checking the connection, skips the rest of that account only.
						result.Errors.Add($"{account.Name}: {exception.Message}");
						await _logService.LogAsync(account, AllegroLogType.Tracking, AllegroLogLevel.Error,
							$"Sending of tracking information from the account {account.Name} failed: {exception.Message}", exception.ToString());
					}
				}
			}
			finally
			{
				// Released on every path, including the early license return, so later runs are
				// not reported busy forever.
				trackingGate.Release();
			}

			return result;
		}
	}
}
