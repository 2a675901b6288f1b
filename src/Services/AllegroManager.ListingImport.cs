/*
 * Pages through the account's offers on the marketplace and links each unlinked offer to a listing
 * row, using the offer's external id as the SKU. When no listing has that SKU, the product is
 * resolved and checked against the store, and a listing is created. A skipped-product marker is
 * replaced by the new listing. The whole run holds the shared offer gate. Counters and any error
 * are logged in one summary after the gate is released.
 */
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using System.Globalization;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    /// <summary>
    /// Links offers that already exist on Allegro to Nop products. Offers
    /// are matched by their external id, which carries the product SKU;
    /// a matched listing row takes over the offer id, category, publication
    /// status, price and stock of the offer.
    /// </summary>
    /// <param name="accountId">Account to import from.</param>
    /// <returns>Counters: newly linked offers, offers that were already linked, and skipped offers.</returns>
    public async Task<(int Linked, int AlreadyLinked, int Skipped, string LastError)> ImportListingsNowAsync(int accountId)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);

        // These early exits return a short code as the error and do not take the gate.
        if (!AllegroAccountService.IsConnected(account))
            return (0, 0, 0, "Allegro.Import.AccountNotConnected");

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (0, 0, 0, licenseError);

        if (!await offerGate.WaitAsync(AllegroDefaults.ManualRunWait))
            return (0, 0, 0, "Allegro.Import.Busy");

        var linked = 0;
        var alreadyLinked = 0;
        var skipped = 0;
        var skipNotice = new List<string>();
        string lastError = null;

        try
        {
            // Paging stops at the page cap, on a failed response, on an empty page, or once the
            // offset passes the total count. With a page size of 100 and a total of 250, pages
            // start at 0, 100 and 200, and after the third, 300 >= 250 ends the loop.
            for (var page = 0; page < AllegroDefaults.MaxOfferPagesPerLink; page++)
            {
                var offset = page * AllegroDefaults.OffersPageSize;
                var response = await _allegroHttpClient.GetOffersAsync(
                    account, offset, AllegroDefaults.OffersPageSize);

                if (!response.IsSuccess)
                {
                    lastError = response.Error;
                    await _logService.LogAsync(
                        account, AllegroLogType.Listing, AllegroLogLevel.Error,
                        $"Import: downloading the offer list failed - {response.Error}",
                        response.FormatDetails());
                    break;
                }

                var items = response.Data?.Offers?.Where(item => !string.IsNullOrWhiteSpace(item.Id)).ToList()
                    ?? new List<OfferListItem>();

                if (!items.Any())
                    break;

                // Grouping tolerates duplicate offer ids or SKUs among stored rows, and the first
                // row wins. SKU lookup is case-insensitive.
                var listingsByOfferId = (await _listingService.GetListingsByOfferIdsAsync(
                        account.Id, items.Select(item => item.Id.Trim()).ToList()))
                    .GroupBy(row => row.OfferId)
                    .ToDictionary(group => group.Key, group => group.First());

                var listingsBySku = (await _listingService.GetListingsBySkusAsync(
                        account.Id, items.Select(item => item.External?.Id).Where(sku => !string.IsNullOrWhiteSpace(sku)).ToList()))
                    .GroupBy(row => row.Sku, StringComparer.InvariantCultureIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

                foreach (var item in items)
                {
                    var offerId = item.Id.Trim();
                    // An offer id already stored on a listing counts as already linked.
                    if (listingsByOfferId.ContainsKey(offerId))
                    {
                        alreadyLinked++;
                        continue;
                    }

                    var sku = item.External?.Id?.Trim();
                    if (string.IsNullOrEmpty(sku))
                    {
                        skipped++;
                        skipNotice.Add($"Offer {offerId} ({item.Name}): no external id.");
                        continue;
                    }

                    if (!listingsBySku.TryGetValue(sku, out var listing))
                    {
                        // A SKU not seen yet is resolved to a product or attribute combination. An
                        // offer whose product is missing or not mapped to the account's store is
                        // skipped with a notice.
                        var (product, combination) = await GetProductAndCombinationBySkuAsync(sku, account);
                        if (product is null || !await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                        {
                            skipped++;
                            skipNotice.Add($"Offer {offerId} ({item.Name}): no product with SKU {sku} is available in the store.");
                            continue;
                        }

                        listing = await _listingService.GetListingAsync(account.Id, product.Id, combination?.Id ?? 0);

                        // A skipped-product marker makes room for the real link.
                        if (IsSkippedProductMarker(listing))
                        {
                            await _listingService.DeleteListingAsync(listing);
                            listing = null;
                        }

                        if (listing is null)
                        {
                            var now = DateTime.UtcNow;
                            listing = new AllegroListing
                            {
                                AccountId = account.Id,
                                ProductId = product.Id,
                                CombinationId = combination?.Id ?? 0,
                                Sku = CommonHelper.EnsureMaximumLength(sku, AllegroDefaults.MaxExternalIdLength),
                                CreatedOnUtc = now,
                                UpdatedOnUtc = now,
                            };

                            await _listingService.InsertListingAsync(listing);
                        }

                        // Caching the listing here means a later offer with the same SKU finds it.
                        // Once this offer's id is set, that later offer counts as already linked.
                        listingsBySku[sku] = listing;
                    }

                    // A listing that already points at a different offer is not re-linked.
                    if (!string.IsNullOrEmpty(listing.OfferId))
                    {
                        alreadyLinked++;
                        continue;
                    }

                    listing.OfferId = offerId;
                    listing.AllegroCategoryId = item.Category?.Id;
                    listing.PublicationStatus = item.Publication?.Status;
                    listing.Status = MapPublicationStatus(item.Publication?.Status);
                    // An unparsable price leaves the last price empty rather than zero.
                    listing.LastPrice = decimal.TryParse(item.SellingMode?.Price?.Amount,
                        NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedPrice) ? parsedPrice : null;
                    listing.LastQuantity = item.Stock?.Available;
                    // The retry state and the stored data hash are cleared, along with the
                    // previous error.
                    listing.DataHash = null;
                    listing.SubmittedOnUtc = null;
                    listing.Attempts = 0;
                    listing.NextAttemptOnUtc = null;
                    listing.LastError = null;

                    await _listingService.UpdateListingAsync(listing);

                    // Recording the new offer id means a repeat of the same offer later on this
                    // page counts as already linked.
                    listingsByOfferId[offerId] = listing;
                    linked++;
                }

                if (offset + AllegroDefaults.OffersPageSize >= (response.Data?.TotalCount ?? 0))
                    break;
            }
        }
        catch (Exception exception)
        {
            lastError = exception.Message;
            await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Error,
                $"Import from Allegro failed: {exception.Message}", exception.ToString());
        }
        finally
        {
            offerGate.Release();
        }

        // The summary is a warning whenever anything was skipped. At most 1000 skip notices are
        // attached.
        await _logService.LogAsync(
            account, AllegroLogType.Listing, skipped > 0 ? AllegroLogLevel.Warning : AllegroLogLevel.Success,
            $"Import from Allegro done: {linked} offer(s) linked, {alreadyLinked} already linked, {skipped} skipped.",
            skipNotice.Any() ? string.Join(Environment.NewLine, skipNotice.Take(1000)) : null);

        return (linked, alreadyLinked, skipped, lastError);
    }
}
