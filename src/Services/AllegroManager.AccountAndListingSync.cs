/*
 * Checks an account's connection and shipping setup against the marketplace, and uploads a batch
 * of listings one by one while tallying the outcomes. SynchronizeAccountStatusAsync calls
 * GetMeAsync and then GetShippingRatesAsync, logging results through the log service.
 * SynchronizeListingsAsync first loads the store, products and attribute combinations shared by
 * the batch. It then passes them per listing to UploadListingAsync and records the counts in an
 * AllegroRunResult.
 */
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Xml.Serialization;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    /// <summary>
    /// Returns (login, error, warning). Error is set only when the account cannot connect. Warning
    /// is set when the connection works but shipping rates could not be read or came back empty.
    /// </summary>
    public async Task<(string accountLogin, string error, string warning)> SynchronizeAccountStatusAsync(AllegroAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        // Without credentials, no HTTP call is made.
        if (!AllegroAccountService.HasCredentials(account))
            return (null, "Account.Errors.MissingCredentials", null);

        var meResponse = await _allegroHttpClient.GetMeAsync(account);
        if (!meResponse.IsSuccess)
        {
            // Only token errors are stored on the account as LastError. Other failures are logged
            // but leave the stored error unchanged.
            if (meResponse.TokenError)
                await _accountService.UpdateLastErrorAsync(account.Id, meResponse.Error);

            await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Error,
                "Account.Errors.ConnectionFailed: " + meResponse.Error, meResponse.FormatDetails());

            return (null, meResponse.Error, null);
        }

        // A successful call clears any previously stored error, and the write is skipped when
        // there is none.
        if (!string.IsNullOrEmpty(account.LastError))
            await _accountService.UpdateLastErrorAsync(account.Id, null);

        string warning = null;

        // Sprawdzenie cennika wysyłek - same dane konta (meResponse) są prawidłowe, ale konto nie nadaje się
        // do wystawiania ofert, dopóki nie ma żadnej metody wysyłki.
        var shippingResponse = await _allegroHttpClient.GetShippingRatesAsync(account);
        // A failed shipping request is logged as a warning. An empty successful response only sets
        // the warning text and writes no separate log entry.
        if (!shippingResponse.IsSuccess)
        {
            warning = "Account.Errors.ShippingDetailsFailed: " + shippingResponse.Error;

            await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Warning,
                warning, shippingResponse.FormatDetails());
        }
        else if (shippingResponse.Data == null || shippingResponse.Data.ShippingRates?.Any() != true)
            warning = "Account.Errors.ShippingMethodsMissing";

        // The success entry is written even when a shipping warning was set.
        await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Success,
            $"Account.Errors.ConnectionSucceeded: {meResponse.Data?.Login}, " +
            $"Admin.Marketplace.Allegro.Accounts.Fields.Marketplace: {account.MarketplaceId}, " +
            $"Admin.Marketplace.Allegro.Accounts.Fields.Currency: {account.CurrencyCode}",
            meResponse.FormatDetails());

        return (meResponse.Data?.Login, null, warning);
    }

    public async Task SynchronizeListingsAsync(AllegroAccount account, IList<AllegroListing> listings, bool force = false, AllegroRunResult result = null)
    {
        // An empty batch returns before any store or product lookup.
        if (!listings.Any())
            return;

        // When the caller passes a result, counts are added to it, so several batches can share
        // one tally.
        result ??= new AllegroRunResult();

        var store = await _storeService.GetStoreByIdAsync(account.StoreId);

        var productIds = listings.Select(listing => listing.ProductId).Distinct().ToArray();
        var products = (await _productService.GetProductsByIdsAsync(productIds)).ToDictionary(product => product.Id);

        var combinationIds = listings.Where(listing => listing.CombinationId > 0)
            .Select(listing => listing.CombinationId).Distinct().ToArray();

        // Combinations are loaded only for listings with a CombinationId above 0. When there are
        // none, an empty dictionary avoids the query.
        var combinations = combinationIds.Any()
            ? (await _productAttributeCombinationRepository.Table
                .Where(combination => combinationIds.Contains(combination.Id))
                .ToListAsync()).ToDictionary(combination => combination.Id)
            : new Dictionary<int, ProductAttributeCombination>();

        // Processed is counted before the upload, so after the loop Processed equals Succeeded +
        // Failed + Skipped.
        foreach (var listing in listings.OrderBy(listing => listing.Id))
        {
            result.Processed++;

            try
            {
                // A product or combination missing from the loaded sets is passed as null.
                var changed = await UploadListingAsync(new()
                {
                    Account = account,
                    Store = store,
                    Listing = listing,
                    Product = products.GetValueOrDefault(listing.ProductId),
                    Combination = combinations.GetValueOrDefault(listing.CombinationId)
                }, force);

                // A result of true counts as succeeded, false as failed and null as skipped.
                if (changed == true)
                    result.Succeeded++;
                else if (changed == false)
                    result.Failed++;
                else
                    result.Skipped++;
            }
            catch (Exception exception)
            {
                // Exceptions are caught per listing so the rest of the batch still runs. The full
                // exception text goes to FailListingAsync as details.
                result.Failed++;

                await FailListingAsync(account, listing, exception.Message, details: exception.ToString());
            }
        }
    }
}
