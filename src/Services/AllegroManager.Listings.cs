/*
 * Reconciles tracked Allegro offers and drives the batch upload run. UploadListingsAsync holds
 * offerGate for the whole run and checks the license. For each active account it then verifies the
 * connection, optionally backfills the queue, requires a shipping rates id, uploads queued
 * listings and then changed ones within the per-run limit, and refreshes listings whose status is
 * stale. RefreshListingAsync settles a pending asynchronous operation before reading the offer
 * itself. RemoveListingAsync deletes or ends the offer and resets the listing,
 * EnqueueProductsAsync queues products for one account, and GroupByAccountAsync pairs listings
 * with their active accounts.
 */
using System.Collections.Concurrent;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Services.Catalog;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Represents the Allegro marketplace integration manager
/// </summary>
public partial class AllegroManager
{
    #region Methods

    #region Status

    /// <summary>
    /// Refreshes a listing using the asynchronous publishing result or direct offer state
    /// </summary>
    /// <param name="account">Allegro account</param>
    /// <param name="listing">Listing</param>
    /// <returns>Error; null on success or when the listing was updated with the result</returns>
    protected virtual async Task<string> RefreshListingAsync(AllegroAccount account, AllegroListing listing)
    {
        // One timestamp is taken up front so the timeout check and every LastStatusCheckUtc
        // written here agree.
        var utcNow = DateTime.UtcNow;
        // A listing without an offer id has nothing on Allegro to check, so it returns null
        // without changes.
        if (string.IsNullOrEmpty(listing.OfferId))
            return null;

        if (!string.IsNullOrEmpty(listing.OperationId))
        {
            // The operation is checked before the offer, because offer data may be stale while
            // Allegro is still processing a change.
            var operationResponse = await _allegroHttpClient.GetOperationAsync(account, listing.OfferId, listing.OperationId);
            switch (operationResponse.StatusCode)
            {
                //operation in progress
                case 202:
                    listing.LastStatusCheckUtc = utcNow;
                    // The operation times out when SubmittedOnUtc is earlier than now minus
                    // OperationTimeout; for example, a submit older than that window with Allegro
                    // still returning 202 is dropped and failed. Otherwise only the check time is
                    // saved.
                    if (listing.SubmittedOnUtc < utcNow.Add(-AllegroDefaults.OperationTimeout))
                    {
                        //operation timeout
                        listing.OperationId = null;
                        await FailListingAsync(account, listing, AllegroLocalizationDefaults.ErrorStatusCheckTimeout, null, operationResponse.FormatDetails());
                    }
                    else
                        await _listingService.UpdateListingAsync(listing);

                    // The offer itself is not read while its operation is still running or has
                    // just timed out.
                    return null;

                //operation completed
                case 200:
                    // A completed operation falls through to the offer read, which picks up the
                    // resulting state.
                    listing.OperationId = null;
                    break;

                //operation not found; the listing offer is checked below
                case 303:
                // An operation Allegro redirects away from or no longer knows is dropped, and the
                // offer state below decides the outcome.
                case 404:
                    listing.OperationId = null;
                    break;

                //operation failed
                case 422:
                    listing.OperationId = null;
                    listing.LastStatusCheckUtc = utcNow;
                    // A failed operation fails the listing with Allegro's formatted errors,
                    // falling back to the plain error text.
                    await FailListingAsync(account, listing, FormatErrors(operationResponse.Errors) ?? operationResponse.Error, SerializeIssues(operationResponse.Errors), operationResponse.FormatDetails());
                    return null;

                default:
                    // Any other status is logged and returned as an error without saving, so
                    // OperationId stays and the operation is checked again on a later refresh.
                    await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Error, $"Publish {listing.Sku} ({listing.OfferId}): {operationResponse.Error}", operationResponse.FormatDetails(), 0, listing.ProductId, listing.Sku);
                    return operationResponse.Error ?? "Publishing status was not checked";
            }
        }

        // The previous status is kept so that only transitions, rather than every refresh, produce
        // a log entry.
        var previousStatus = listing.Status;
        var response = await _allegroHttpClient.GetProductOfferAsync(account, listing.OfferId);
        if (response.StatusCode == 404)
        {
            listing.LastStatusCheckUtc = utcNow;
            // A missing offer is marked Removed and its DataHash is cleared, so a later upload
            // does not treat it as unchanged.
            listing.Status = AllegroListingStatus.Removed;
            listing.LastError = AllegroLocalizationDefaults.ErrorOfferNotFound;
            listing.DataHash = null;
            await _listingService.UpdateListingAsync(listing);
            await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Warning, $"Product {listing.Sku}: Allegro offer {listing.OfferId} was not found", response.FormatDetails(), 0, listing.ProductId, listing.Sku);

            return null;
        }

        if (!response.IsSuccess || response.Data == null)
        {
            // A failed read leaves the listing unsaved and returns the error, or a default text
            // when Allegro gave none.
            await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Error, $"Product {listing.Sku}: Allegro status of offer {listing.OfferId} was not refreshed: {response.Error}", response.FormatDetails(), 0, listing.ProductId, listing.Sku);
            return response.Error ?? AllegroLocalizationDefaults.ErrorStatusNotRefreshed;
        }

        ApplyOffer(listing, response.Data);
        // Status is always re-derived from the PublicationStatus that ApplyOffer just copied from
        // Allegro.
        listing.Status = MapPublicationStatus(listing.PublicationStatus);
        listing.LastStatusCheckUtc = utcNow;
        await _listingService.UpdateListingAsync(listing);

        var hasError = !string.IsNullOrEmpty(listing.LastError);
        // A log entry is written on any status change, and also on every refresh while the offer
        // is inactive with an error, so such problems keep appearing in the log.
        if (previousStatus != listing.Status || (hasError && listing.Status == AllegroListingStatus.Inactive))
        {
            var ended = string.IsNullOrEmpty(listing.EndedBy) ? string.Empty : $"; ended by {listing.EndedBy}";
            await _logService.LogAsync(account, AllegroLogType.Listing, hasError ? AllegroLogLevel.Warning : AllegroLogLevel.Success, $"Product {listing.Sku}: offer {listing.OfferId} is {listing.PublicationStatus}{ended}{(hasError ? $"; {listing.LastError}" : string.Empty)}", response.FormatDetails(), 0, listing.ProductId, listing.Sku);
        }

        return null;
    }

    #endregion

    /// <summary>
    /// Removes an Allegro listing
    /// </summary>
    /// <param name="account">Allegro account</param>
    /// <param name="listing">Listing</param>
    /// <returns>Error; null on success</returns>
    protected virtual async Task<string> RemoveListingAsync(AllegroAccount account, AllegroListing listing)
    {
        string details = null;
        if (!string.IsNullOrEmpty(listing.OfferId))
        {
            // Offers whose publication status is inactive, compared case-insensitively, are
            // deleted, and all others are ended.
            string error;
            bool success;
            int statusCode;
            (success, statusCode, error, details) = string.Equals(listing.PublicationStatus, AllegroDefaults.PublicationInactive, StringComparison.InvariantCultureIgnoreCase)
                ? await DeleteOfferAsync(account, listing)
                : await EndProductOfferAsync(account, listing);

            //failed, unless already removed
            if (!success && statusCode != 404)
            {
                // A 404 counts as already removed. Any other failure keeps the listing's state,
                // stores the error cut to 4000 characters and returns it.
                listing.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
                await _listingService.UpdateListingAsync(listing);
                await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Error, $"Product {listing.Sku}: offer {listing.OfferId} was not removed: {error}", details, 0, listing.ProductId, listing.Sku);
                return error;
            }
        }

        //reset listing
        listing.Status = AllegroListingStatus.Removed;
        // Tracking, retry and last-sent values are cleared, while OfferId is kept and still used
        // in the log message below.
        listing.OperationId = null;
        listing.DataHash = null;
        listing.LastPrice = null;
        listing.LastQuantity = null;
        listing.LastError = null;
        listing.LastIssues = null;
        listing.Attempts = 0;
        listing.NextAttemptOnUtc = null;
        await _listingService.UpdateListingAsync(listing);

        // The message tells apart a listing that never had an offer from one whose offer was
        // removed on Allegro.
        await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Success, $"Product {listing.Sku}: "
            + (string.IsNullOrEmpty(listing.OfferId) ? "listing was removed" : $"offer {listing.OfferId} was removed on Allegro"), details, 0, listing.ProductId, listing.Sku);

        return null;
    }

    /// <summary>
    /// Groups listings by account and loads all accounts in one query
    /// </summary>
    /// <param name="listings">Listings</param>
    /// <returns>Listings by an active account</returns>
    protected virtual async Task<IList<(AllegroAccount Account, IList<AllegroListing> Listings)>> GroupByAccountAsync(IList<AllegroListing> listings)
    {
        var groups = new List<(AllegroAccount, IList<AllegroListing>)>();
        // Active accounts are loaded once and keyed by id, so listings of inactive or unknown
        // accounts are silently left out.
        var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);
        foreach (var group in listings.GroupBy(listing => listing.AccountId))
        {
            if (!accounts.TryGetValue(group.Key, out var account))
                continue;

            groups.Add((account, group.ToList()));
        }

        return groups;
    }

    #endregion

    #region Uploads

    public virtual async Task<AllegroRunResult> UploadListingsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new AllegroRunResult();
        // With waitForRun false the gate is tried with a zero timeout. A concurrent run therefore
        // returns at once with IsBusy set, and the gate is not entered.
        if (!await offerGate.WaitAsync(waitForRun ? AllegroDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        // The finally block releases the gate only after a successful wait, so the early busy
        // return never releases it.
        try
        {
            // A license error stops the whole run before any account is touched.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var settings = await LoadSettingsAsync();
            var accounts = await GetActiveAccountsAsync(accountId);
            foreach (var account in accounts)
            {
                try
                {
                    // A connection error skips only this account and is reported with its name.
                    var accountError = await EnsureConnectionAsync(account, AllegroLogType.Listing);
                    if (!string.IsNullOrEmpty(accountError))
                    {
                        result.Errors.Add($"{account.Name}: {accountError}");
                        continue;
                    }

                    //backfill new products into the queue while the account works in automatic mode
                    if (account.ListingMode == ListingMode.Automatic)
                        await EnqueueAutomaticAsync(account);

                    // Uploads stop for an account without a shipping rates id, since every offer
                    // needs one.
                    if (string.IsNullOrWhiteSpace(account.ShippingRatesId))
                    {
                        var shippingError = AllegroLocalizationDefaults.ShippingRatesIdMissing;
                        result.Errors.Add($"{account.Name}: {shippingError}");
                        await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Error, $"Account {account.Name}: {shippingError}");
                        continue;
                    }

                    var utcNow = DateTime.UtcNow;
                    // The limit is at least one, so a ListingsPerRun of 0 still processes one
                    // listing. Queued listings are synchronized with true and changed ones with
                    // false.
                    var limit = Math.Max(1, settings.ListingsPerRun);
                    var listings = await _listingService.GetListingsToUploadAsync(account.Id, utcNow, limit);
                    await SynchronizeListingsAsync(account, listings, true, result);

                    //changed listings use the rest of the limit
                    if (listings.Count < limit)
                    {
                        // For example, with a limit of 50 and 30 queued listings, up to 20 changed
                        // listings are also synchronized.
                        listings = await _listingService.GetChangedListingsAsync(account.Id, limit - listings.Count);
                        await SynchronizeListingsAsync(account, listings, false, result);
                    }

                    //check active listings changed on Allegro's side
                    listings = await _listingService.GetListingsToRefreshAsync(account.Id, DateTime.UtcNow.Add(-AllegroDefaults.StatusRefreshInterval), AllegroDefaults.StatusRefreshPerRun);
                    // Listings not checked since now minus StatusRefreshInterval are refreshed, up
                    // to StatusRefreshPerRun per account, and errors returned by the refresh are
                    // ignored here.
                    foreach (var listing in listings)
                        await RefreshListingAsync(account, listing);
                }
                catch (Exception exception)
                {
                    // An exception ends processing of the current account only, and the loop
                    // continues with the next account.
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Error, $"Account {account.Name}: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _ = offerGate.Release();
        }

        return result;
    }

    /// <summary>
    /// Adds products to the queue of an account
    /// </summary>
    /// <param name="accountId">Allegro account identifier</param>
    /// <param name="productIds">Product identifiers</param>
    /// <returns>Number of queued products and product errors</returns>
    public virtual async Task<(int Queued, IList<string> Errors)> EnqueueProductsAsync(int accountId, IList<int> productIds)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        // An unknown account id returns zero queued products with a single error.
        if (account == null)
            return (0, new List<string> { AllegroLocalizationDefaults.ErrorAccountNotFound });

        var queued = 0;
        var errors = new List<string>();
        // Duplicate product ids are removed before loading, so each product is queued once.
        var products = await _productService.GetProductsByIdsAsync(productIds.Distinct().ToArray());
        foreach (var product in products)
        {
            var (listings, productErrors) = await EnqueueProductAsync(account, product, true);
            // The count is of products with at least one queued listing, not of listings, so a
            // product with several combinations adds one.
            queued += listings.Any() ? 1 : 0;
            errors.AddRange(productErrors);
        }

        // All product errors go into one warning entry, with the details joined line by line.
        if (errors.Any())
            await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Warning, $"{errors.Count} error(s) occurred while queuing products", string.Join(Environment.NewLine, errors));

        return (queued, errors);
    }

    #endregion
}
