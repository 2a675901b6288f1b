/*
 * Starts price and stock synchronisation runs, either for all eligible accounts or for listings
 * picked by id, and holds shipping helpers for tracking. Both sync entry points take syncGate,
 * check the license and hand each account to RunPriceQuantityForAccountAsync, collecting counts
 * and errors in one AllegroRunResult. ResolveCarrier maps a store order's shipping method to a
 * carrier id. FailTrackingAsync records a failed tracking upload and then either schedules a retry
 * or abandons it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Orders;
using MelveVo.Plugin.Marketplace.Allegro.Domain;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    /// <summary>
    /// Scheduled entry point. Without waitForRun it does not wait for syncGate at all and reports
    /// IsBusy when another run holds it; with waitForRun it waits up to
    /// AllegroDefaults.ManualRunWait.
    /// </summary>
    public virtual async Task<AllegroRunResult> SyncPriceQuantityAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new AllegroRunResult();
        if (!await syncGate.WaitAsync(waitForRun ? AllegroDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // The license check runs inside the gate, so the finally block releases the gate on
            // this early return too.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var settings = await LoadSettingsAsync();
            // Accounts are limited to those with price or quantity upload enabled.
            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadPrices || account.UploadQuantities);

            foreach (var account in accounts)
            {
                // Failures are caught per account, so a failed connection or an exception adds an
                // error and the loop moves on to the next account.
                try
                {
                    var connectionError = await EnsureConnectionAsync(account, AllegroLogType.PriceQuantity);
                    if (!string.IsNullOrEmpty(connectionError))
                    {
                        result.Errors.Add(account.Name + global::b.a("", 61590) + connectionError);
                        continue;
                    }

                    // Null listings selects paged scanning from the saved per-account position.
                    // The batch size is at least 1 even when the setting is zero or negative, and
                    // force is off so unchanged values are not resent.
                    await RunPriceQuantityForAccountAsync(account, null, Math.Max(1, settings.PriceQuantityPerRun), false, result);
                }
                catch (Exception ex)
                {
                    result.Errors.Add(account.Name + global::b.a("", 61590) + ex.Message);
                    await _logService.LogAsync(account, AllegroLogType.PriceQuantity, AllegroLogLevel.Error, global::b.a("", 60082) + account.Name + global::b.a("", 60537) + ex.Message, ex.ToString());
                }
            }

            return result;
        }
        finally
        {
            syncGate.Release();
        }
    }


    /// <summary>
    /// Manual push for selected listings. It sends every value again (force) rather than only
    /// changed ones, and waits for the gate up to ManualRunWait.
    /// </summary>
    public virtual async Task<AllegroRunResult> SyncPriceQuantityNowAsync(IList<int> listingIds)
    {
        var result = new AllegroRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        var loaded = await _listingService.GetListingsByIdsAsync(listingIds);
        // Listings without an offer, with a pending asynchronous operation, or marked removed are
        // left out, and at most MaxRowsPerAdminRequest are kept.
        var listings = loaded
            .Where(listing => !string.IsNullOrEmpty(listing.OfferId) && string.IsNullOrEmpty(listing.OperationId) && listing.Status != AllegroListingStatus.Removed)
            .Take(AllegroDefaults.MaxRowsPerAdminRequest)
            .ToList();
        // Skipped counts every requested id that is not sent on: unknown ids, filtered listings
        // and those over the cap, e.g. 10 ids with 7 eligible gives 3.
        result.Skipped = listingIds.Count - listings.Count;

        if (!await syncGate.WaitAsync(AllegroDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // There is no per-account catch here, so an exception ends the whole call; the finally
            // block still releases the gate.
            foreach (var (account, accountListings) in await GroupByAccountAsync(listings))
            {
                if (!account.UploadPrices && !account.UploadQuantities)
                {
                    result.Errors.Add(account.Name + global::b.a("", 63249));
                    continue;
                }

                // maxUpdates equals the list size, so every eligible listing can be sent in one
                // pass.
                await RunPriceQuantityForAccountAsync(account, accountListings, accountListings.Count, true, result);
            }

            return result;
        }
        finally
        {
            syncGate.Release();
        }
    }


    #region Shipping

    /// <summary>
    /// CarrierMapping holds one key=value pair per line. The first pair whose key appears,
    /// case-insensitively, in the order's shipping rate computation method system name or shipping
    /// method supplies the carrier id; e.g. a line FedEx=X and shipping method FedEx Ground give X.
    /// Lines without '=' or starting with it are dropped.
    /// </summary>
    public static (string CarrierId, string CarrierName) ResolveCarrier(AllegroAccount account, Order order)
    {
        var carrierId = (account.CarrierMapping ?? string.Empty)
            .Split(AllegroDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line =>
            {
                var separator = line.IndexOf('=');
                return separator <= 0 ? (null, null) : (line[..separator].Trim(), line[(separator + 1)..].Trim());
            })
            .Where(line => !string.IsNullOrEmpty(line.Item1) && !string.IsNullOrEmpty(line.Item2))
            .FirstOrDefault(line =>
                (order.ShippingRateComputationMethodSystemName ?? string.Empty).Contains(line.Item1, StringComparison.InvariantCultureIgnoreCase) ||
                (order.ShippingMethod ?? string.Empty).Contains(line.Item1, StringComparison.InvariantCultureIgnoreCase))
            .Item2;
        // No match yields a default tuple, so carrierId is null here and the account's default
        // carrier id is used, or AllegroDefaults.DefaultCarrierId when that is blank.
        carrierId ??= string.IsNullOrWhiteSpace(account.DefaultCarrierId) ? AllegroDefaults.DefaultCarrierId : account.DefaultCarrierId.Trim();
        var carrierName = string.IsNullOrWhiteSpace(order.ShippingMethod) ? order.ShippingRateComputationMethodSystemName : order.ShippingMethod;
        // A display name is returned only when the id is AllegroDefaults.DefaultCarrierId. It is
        // built from the shipping method, or else the system name, and cut to
        // MaxCarrierNameLength; every other carrier id gets null.
        var friendlyName = string.Equals(carrierId, AllegroDefaults.DefaultCarrierId, StringComparison.InvariantCultureIgnoreCase)
            ? Nop.Core.CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(carrierName) ? carrierId : carrierName.Trim(), AllegroDefaults.MaxCarrierNameLength)
            : null;

        return (carrierId, friendlyName);
    }


    /// <summary>
    /// Each failure increments TrackingAttempts. Once it reaches MaxAttempts (treated as at least
    /// 1), the record is abandoned, its next attempt is cleared and a note is added to the order.
    /// Otherwise it is marked Failed with a retry time from GetRetryDelay. E.g. with MaxAttempts 3,
    /// failures one and two schedule retries and the third abandons.
    /// </summary>
    protected virtual async Task FailTrackingAsync(AllegroOrder record, string error)
    {
        var settings = await LoadSettingsAsync();
        record.TrackingAttempts++;
        record.LastError = Nop.Core.CommonHelper.EnsureMaximumLength(error, 4000);
        if (record.TrackingAttempts >= Math.Max(1, settings.MaxAttempts))
        {
            record.TrackingStatus = AllegroTrackingStatus.Abandoned;
            record.NextTrackingAttemptOnUtc = null;
            await AddOrderNoteAsync(record.OrderId, global::b.a("", 59706) + record.TrackingAttempts + global::b.a("", 59338) + error + global::b.a("", 63233) + global::b.a("", 59655));
        }
        else
        {
            record.TrackingStatus = AllegroTrackingStatus.Failed;
            record.NextTrackingAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(record.TrackingAttempts));
        }
        await _allegroOrderService.UpdateAsync(record);
    }

    #endregion
}
