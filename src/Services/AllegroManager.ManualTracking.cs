/*
 * Sends tracking for hand-picked order records and holds small helpers: a category path builder, a
 * listing-to-product lookup, currency and VAT conversions on a CurrencyState, and the address
 * anonymizer that DeletePersonalDataAsync calls. SendTrackingNowAsync checks the license, then
 * filters and caps the chosen records. It takes the static trackingGate so only one manual send
 * runs at a time, and tallies each record into an AllegroRunResult. The static semaphores and
 * dictionaries are shared by every AllegroManager instance in the process.
 */
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.Allegro.Services
{
    //An Allegro manager.
    public partial class AllegroManager
    {
        /// <summary>
        /// Each SemaphoreSlim(1, 1) admits one holder at a time, and WaitAsync with a timeout
        /// returns false instead of entering when the slot stays taken.
        /// </summary>
        private static readonly SemaphoreSlim syncGate = new(1, 1);
        private static readonly ConcurrentDictionary<int, int> failureCounts = new();
        private static readonly SemaphoreSlim offerGate = new(1, 1);
        /// <summary>
        /// ImportOrdersAsync holds this gate for a whole import run, so a second run in the same
        /// process reports IsBusy instead of overlapping.
        /// </summary>
        private static readonly SemaphoreSlim orderGate = new(1, 1);
        private static readonly ConcurrentDictionary<int, DateTime> lastRunTimes = new();
        private static readonly ConcurrentDictionary<int, int> retryCounts = new();
        private static readonly SemaphoreSlim trackingGate = new(1, 1);

        //Sends the tracking numbers of the selected orders right away.
        public virtual async Task<AllegroRunResult> SendTrackingNowAsync(IList<int> recordIds)
        {
            var result = new AllegroRunResult();

            // The license is checked before the gate is taken, so a license failure returns at
            // once with only that error and no counters set.
            var error = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(error))
            {
                result.Errors.Add(error);

                return result;
            }

            var selectedRecords = await _allegroOrderService.GetByIdsAsync(recordIds);

            // Rows with no nop order, or whose tracking is marked NotRequired, are dropped, and at
            // most MaxRowsPerAdminRequest remain.
            var records = selectedRecords
                .Where(record => record.OrderId > 0 && record.TrackingStatus != AllegroTrackingStatus.NotRequired)
                .Take(AllegroDefaults.MaxRowsPerAdminRequest)
                .ToList();

            // Every requested id that did not survive the filter or the cap counts as skipped. For
            // example, 10 ids with 7 eligible records give Skipped = 3 before the loop adds more.
            result.Skipped = recordIds.Count - records.Count;

            // If another manual send still holds the gate after ManualRunWait, the result comes
            // back with IsBusy and nothing is sent, and Skipped keeps the value set above.
            if (!await trackingGate.WaitAsync(AllegroDefaults.ManualRunWait))
            {
                result.IsBusy = true;

                return result;
            }

            try
            {
                var activeAccounts = await GetActiveAccountsAsync(null, null);
                // Records are matched to accounts by Id, and a record whose account is not among
                // the active ones is counted as skipped, not failed.
                var accounts = activeAccounts.ToDictionary(account => account.Id);

                foreach (var record in records)
                {
                    if (!accounts.TryGetValue(record.AccountId, out var account))
                    {
                        result.Skipped++;

                        continue;
                    }

                    result.Processed++;

                    // The attempt counter is set back to zero before the send, so a manual send
                    // starts from a fresh count whatever earlier attempts left.
                    record.TrackingAttempts = 0;

                    try
                    {
                        var (sentCount, trackingError) = await SendOrderTrackingAsync(account, record);

                        // An error returned by the send counts as a failure, a send that reports
                        // items sent counts as a success, and a send with nothing sent and no
                        // error counts as skipped.
                        if (!string.IsNullOrEmpty(trackingError))
                        {
                            result.Failed++;
                            result.Errors.Add(record.CheckoutFormId + ": " + trackingError);
                        }
                        else if (sentCount > 0)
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
                        // A thrown exception is recorded on the result and passed to
                        // FailTrackingAsync, and the loop then moves on to the next record.
                        result.Failed++;
                        result.Errors.Add(record.CheckoutFormId + ": " + exception.Message);

                        await FailTrackingAsync(record, exception.Message);
                    }
                }
            }
            finally
            {
                // Released in finally, so an exception outside the per-record catch cannot leave
                // the gate held and block later sends.
                trackingGate.Release();
            }

            return result;
        }
        //Builds the full path of a matching category, from the root down.
        internal static string GetCategoryPath(MatchingCategory category)
        {
            var parts = new List<string>();

            // Walks Parent links up from the given category and inserts each name at the front, so
            // the root comes first; Phones under Electronics gives "Electronics / Phones". The
            // walk stops after 20 names, so a looping parent chain cannot run forever, and a null
            // category gives an empty string.
            for (var current = category; current != null && parts.Count < 20; current = current.Parent)
                parts.Insert(0, current.Name);

            return string.Join(" / ", parts);
        }
        //Returns the product and combination of a listing, or nothing when the product is not valid.
        private async Task<(Product Product, ProductAttributeCombination Combination)> GetListingProductAsync(AllegroListing listing)
        {
            // A null listing and a product that IsValidProduct rejects both give a pair of nulls.
            if (listing is null)
                return (null, null);

            var product = await _productService.GetProductByIdAsync(listing.ProductId);
            if (!IsValidProduct(product))
                return (null, null);

            // The combination is only looked up for a positive CombinationId; otherwise the
            // product comes back with a null combination.
            var combination = listing.CombinationId > 0
                ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(listing.CombinationId)
                : null;

            return (product, combination);
        }
        //Converts an amount into the store currency using the order's currency rate.
        private static decimal ConvertToStoreCurrency(decimal amount, ref CurrencyState state)
        {
            // Divides by the rate held in the state and rounds to four decimals using Math.Round's
            // default midpoint-to-even rule, so 100 at a rate of 4.5 gives 22.2222. A zero rate
            // throws DivideByZeroException.
            return Math.Round(amount / state.currencyRate, 4);
        }
        //When the order exposes a VAT rate the net part is derived from it; otherwise the gross amount is returned.
        private static decimal ExcludeTax(decimal amount, ref CurrencyState state)
        {
            // A missing, zero or negative rate leaves the amount as it is. Otherwise 123 at a rate
            // of 23 gives 123 / 1.23 = 100, with no rounding here.
            if (!state.firstRate.HasValue || state.firstRate <= 0)
                return amount;

            return amount / (1m + (state.firstRate.Value / 100m));
        }
        //Removes the personal data from an address.
        private async Task AnonymizeAddressAsync(int? addressId)
        {
            // The pattern is true for null, zero and negative ids, so a missing id is a no-op, as
            // is an id with no stored address.
            if (addressId is not > 0)
                return;

            var address = await _addressService.GetAddressByIdAsync(addressId.Value);
            if (address is null)
                return;

            // Names and the first street line are overwritten with the placeholder text and the
            // other contact fields are nulled. Any address field not assigned here keeps its
            // value.
            address.FirstName = AllegroDefaults.PiiRemovedText;
            address.LastName = AllegroDefaults.PiiRemovedText;
            address.Address1 = AllegroDefaults.PiiRemovedText;
            address.Address2 = null;
            address.Company = null;
            address.Email = null;
            address.PhoneNumber = null;
            address.FaxNumber = null;

            await _addressService.UpdateAddressAsync(address);
        }
    }
}
