/*
 * Sends price and stock changes for an account's Allegro offers and records the outcome on each
 * listing. RunPriceQuantityForAccountAsync either walks the account's offer listings page by page
 * from a saved position or processes a given list once. It computes price and quantity through the
 * listing builder and patches only offers whose values differ from the last ones sent, unless
 * forced. Two static dictionaries keep per-account state between runs in this process: the scan
 * position and the time of the last missing-currency warning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    #region Fields

    /// <summary>
    /// Time of the last missing-currency warning per account, used to log that warning at most once
    /// a day. Static, so shared by all instances and kept only in memory.
    /// </summary>
    private static readonly ConcurrentDictionary<int, DateTime> _lastCurrencyWarningUtcByAccountId = new();
    /// <summary>
    /// Id of the last listing examined in paged mode per account. It is passed to the listing query
    /// on the next run, so scheduled runs continue where the previous one stopped.
    /// </summary>
    private static readonly ConcurrentDictionary<int, int> _priceQuantityLastListingIdsByAccountId = new();

    #endregion Fields

    #region Utilities

    /// <summary>
    /// Null listings means paged scanning; a non-null list is processed in a single pass.
    /// maxUpdates caps the number of patch requests sent, not the listings examined. Force sends
    /// values even when they equal the stored LastPrice or LastQuantity.
    /// </summary>
    private async Task RunPriceQuantityForAccountAsync(AllegroAccount account, IList<AllegroListing> listings, int maxUpdates, bool force, AllegroRunResult result)
    {
        var currencyCode = AllegroAccountService.GetCurrencyCode(account);
        var updates = 0;
        var priceUpdates = 0;
        var quantityUpdates = 0;
        var issues = new List<string>();
        string currencyWarning = null;

        // When prices are uploaded but the account currency is not installed, prices are skipped
        // for the whole run while quantities still go out.
        if (account.UploadPrices && await _currencyService.GetCurrencyByCodeAsync(currencyCode) is null)
            currencyWarning = $"Platform currency {currencyCode} is not installed; listing prices were not updated.";

        var lastListingId = listings is null ? _priceQuantityLastListingIdsByAccountId.GetValueOrDefault(account.Id) : 0;
        // scannedFromStart allows exactly one wrap-around. An empty page after a saved position
        // restarts at 0, while an empty page reached from 0 ends the loop, so a run with nothing
        // to change still stops.
        var scannedFromStart = lastListingId == 0;

        while (updates < maxUpdates)
        {
            var sourceListings = listings ?? await _listingService.GetOfferListingsAsync(account.Id, lastListingId, AllegroDefaults.PriceQuantityPageSize);
            if (!sourceListings.Any())
            {
                if (listings is null && !scannedFromStart)
                {
                    lastListingId = 0;
                    scannedFromStart = true;
                    continue;
                }

                break;
            }

            // Products and combinations for the whole page are loaded in two queries and then
            // looked up by id inside the loop.
            var productsById = (await _productService.GetProductsByIdsAsync(sourceListings.Select(listing => listing.ProductId).Distinct().ToArray()))
                .ToDictionary(product => product.Id);

            var combinationIds = sourceListings.Where(listing => listing.CombinationId > 0).Select(listing => listing.CombinationId).Distinct().ToArray();
            var combinationsById = combinationIds.Any()
                ? (await _productAttributeCombinationRepository.Table.Where(combination => combinationIds.Contains(combination.Id)).ToListAsync()).ToDictionary(combination => combination.Id)
                : [];

            foreach (var listing in sourceListings)
            {
                if (updates >= maxUpdates)
                    break;

                // The cursor advances before the update is attempted, so a listing that fails or
                // throws does not hold the scan in place.
                lastListingId = listing.Id;
                try
                {
                    var product = productsById.GetValueOrDefault(listing.ProductId);
                    var combination = combinationsById.GetValueOrDefault(listing.CombinationId);
                    decimal? price = null;
                    // Prices are calculated only when a product exists. Calculation issues are
                    // collected here and logged together at the end.
                    if (account.UploadPrices && product is not null && currencyWarning is null)
                    {
                        var (calculatedPrice, priceIssue) = await _listingBuilder.GetPriceAsync(account, product, combination);
                        price = calculatedPrice;
                        if (!string.IsNullOrEmpty(priceIssue))
                            issues.Add($"{listing.Sku}: {priceIssue}");
                    }

                    int? quantity = account.UploadQuantities ? await _listingBuilder.GetQuantityAsync(account, product, combination, listing.CombinationId > 0) : null;

                    // A null price or quantity means that field is not sent. Otherwise the field
                    // is sent when forced or when it differs from the last value sent; e.g.
                    // LastPrice 10.00 with price 12.50 sends the price.
                    var changePrice = price.HasValue && (force || listing.LastPrice != price);
                    var changeQuantity = quantity.HasValue && (force || listing.LastQuantity != quantity);
                    // An offer that Allegro ended for empty stock is reactivated once quantity is
                    // positive again, if the account allows it; reactivation forces the quantity
                    // into the patch.
                    var activateOffer = account.ActivateOffers
                        && quantity.GetValueOrDefault() > 0
                        && listing.Status == AllegroListingStatus.Ended
                        && string.Equals(listing.EndedBy, AllegroDefaults.EndedByEmptyStock, StringComparison.InvariantCultureIgnoreCase);
                    if (activateOffer)
                        changeQuantity = true;
                    if (!changePrice && !changeQuantity)
                        continue;

                    // Processed and the update count grow only for listings that actually send a
                    // request.
                    result.Processed++;
                    updates++;
                    var request = AllegroListingBuilder.BuildPriceStockPatch(changePrice ? price : null, currencyCode, changeQuantity ? quantity : null, activateOffer);
                    var response = await _allegroHttpClient.UpdateProductOfferAsync(account, listing.OfferId, request);

                    // A 409 means another change on the offer is still pending. The listing is
                    // left unchanged, so a later run compares and sends again.
                    if (response.StatusCode == 409)
                    {
                        result.Skipped++;
                        await LogMessageAsync($"SKU {listing.Sku}, offer {listing.OfferId}: skipped price/stock update because another change is already pending.");
                        continue;
                    }

                    // A 404 marks the listing removed and clears DataHash; removed listings are
                    // excluded by the manual sync filter.
                    if (response.StatusCode == 404)
                    {
                        listing.Status = AllegroListingStatus.Removed;
                        listing.LastError = "Allegro product offer was not found.";
                        listing.DataHash = null;
                        await _listingService.UpdateListingAsync(listing);
                        result.Failed++;
                        await _logService.LogAsync(account, AllegroLogType.PriceQuantity, AllegroLogLevel.Warning, $"SKU {listing.Sku}, offer {listing.OfferId}: offer was not found, listing marked as removed.", response.FormatDetails(), 0, listing.ProductId, listing.Sku);
                        continue;
                    }

                    if (response.IsSuccess)
                    {
                        // LastPrice and LastQuantity are stored only for the fields that were
                        // sent, which keeps the change check accurate.
                        if (changePrice)
                        {
                            listing.LastPrice = price;
                            priceUpdates++;
                        }

                        if (changeQuantity)
                        {
                            listing.LastQuantity = quantity;
                            quantityUpdates++;
                        }

                        // A 202 Accepted means the change is processed asynchronously. The
                        // operation id from the Location header is stored, and listings with an
                        // OperationId are left out of manual syncs.
                        if (response.StatusCode == 202)
                            listing.OperationId = CommonHelper.EnsureMaximumLength(AllegroHttpClient.ParseOperationLocation(response.Location).OperationId, 100);

                        if (activateOffer)
                        {
                            listing.Status = AllegroListingStatus.Submitted;
                            await _logService.LogAsync(account, AllegroLogType.PriceQuantity, AllegroLogLevel.Success, $"SKU {listing.Sku}, offer {listing.OfferId}: reactivated with quantity {quantity}.", response.FormatDetails(), 0, listing.ProductId, listing.Sku);
                        }

                        await _listingService.UpdateListingAsync(listing);
                        result.Succeeded++;
                    }
                    else
                    {
                        var errorMessage = FormatErrors(response.Errors) ?? response.Error;
                        // Clearing the last sent values makes the next comparison see a change, so
                        // both fields are resent on the next run.
                        listing.LastPrice = null;
                        listing.LastQuantity = null;
                        listing.LastError = CommonHelper.EnsureMaximumLength($"Update failed: {errorMessage}", 4000);
                        listing.LastIssues = SerializeIssues(response.Errors);
                        await _listingService.UpdateListingAsync(listing);
                        result.Failed++;
                        await _logService.LogAsync(account, AllegroLogType.PriceQuantity, AllegroLogLevel.Error, $"Price/stock update failed for SKU {listing.Sku}, offer {listing.OfferId}: {errorMessage}", response.FormatDetails(), 0, listing.ProductId, listing.Sku);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are counted and logged per listing, and the loop continues with
                    // the next one.
                    result.Failed++;
                    await _logService.LogAsync(account, AllegroLogType.PriceQuantity, AllegroLogLevel.Error, $"Price/stock update failed for SKU {listing.Sku}: {ex.Message}", ex.ToString(), 0, listing.ProductId, listing.Sku);
                }
            }

            if (listings is not null)
                break;
        }

        // Only paged runs store the position; a manual list leaves the scheduled cursor untouched.
        if (listings is null)
            _priceQuantityLastListingIdsByAccountId[account.Id] = lastListingId;

        // The warning is logged only when none was logged for this account within the last 24
        // hours.
        if (!string.IsNullOrEmpty(currencyWarning) && (!_lastCurrencyWarningUtcByAccountId.TryGetValue(account.Id, out var lastWarningUtc) || lastWarningUtc < DateTime.UtcNow.AddDays(-1)))
        {
            _lastCurrencyWarningUtcByAccountId[account.Id] = DateTime.UtcNow;
            await _logService.LogAsync(account, AllegroLogType.PriceQuantity, AllegroLogLevel.Warning, currencyWarning);
        }

        if (issues.Any())
        {
            // One summary entry holds the issue lines, with at most 500 of them in the details.
            await _logService.LogAsync(account, AllegroLogType.PriceQuantity, AllegroLogLevel.Warning, $"{issues.Count} price calculation issues.", string.Join(Environment.NewLine, issues.Take(500)));
        }

        if (priceUpdates > 0 || quantityUpdates > 0)
            await _logService.LogAsync(account, AllegroLogType.PriceQuantity, AllegroLogLevel.Success, string.Format(CultureInfo.InvariantCulture, "Price updates: {0}, quantity updates: {1}.", priceUpdates, quantityUpdates));
    }
    #endregion Utilities
}
