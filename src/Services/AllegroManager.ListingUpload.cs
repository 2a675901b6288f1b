/*
 * Uploads one marketplace listing to Allegro. It first checks eligibility, then fills the shared
 * AllegroListingContext step by step with price, quantity, name, GTIN, catalog card, category,
 * parameters, images and description, and then either creates a new product offer or patches the
 * existing one. The context is read by _listingBuilder.BuildRequest, and a hash of the patch-form
 * request decides whether an existing offer needs sending at all. Each outcome is written back
 * onto the listing, and most paths save it through _listingService.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    #region Synchronization

    /// <summary>
    /// Returns true when an offer was created or updated, and false when the listing was failed or
    /// its offer was found missing. Returns null when the listing was skipped, postponed, left
    /// unchanged or hit a conflict. The force flag matters only for existing offers, where it
    /// bypasses the data-hash comparison.
    /// </summary>
    protected virtual async Task<bool?> UploadListingAsync(AllegroListingContext context, bool force)
    {
        var account = context.Account;
        var listing = context.Listing;
        var product = context.Product;
        // A listing counts as new exactly when it has no OfferId, and this flag picks the create
        // or patch branch throughout.
        var isNew = string.IsNullOrEmpty(listing.OfferId);

        var blocker = await GetIneligibilityReasonAsync(account, product);
        if (string.IsNullOrEmpty(blocker))
        {
            // A listing bound to a combination id whose combination could not be resolved into the
            // context is blocked like an ineligible product.
            if (listing.CombinationId > 0 && context.Combination is null)
                blocker = T("Allegro.Synchronize.CombinationNotFound");
        }

        if (!string.IsNullOrEmpty(blocker))
        {
            // A new listing is skipped outright, while an existing offer keeps its Allegro state
            // and only records why it was not updated.
            if (isNew)
                await SkipListingAsync(account, listing, blocker);
            else
            {
                // Existing offers waiting for a retry fall back to their publication status and record the reason
                if (listing.Status is AllegroListingStatus.Pending or AllegroListingStatus.Error)
                {
                    listing.Status = MapPublicationStatus(listing.PublicationStatus);
                    listing.NextAttemptOnUtc = null;
                }

                // The reason is prefixed with the localized skipped text and cut to 4000
                // characters, and SubmittedOnUtc is stamped even though nothing was sent.
                listing.LastError = CommonHelper.EnsureMaximumLength($"{T("Allegro.Synchronize.Skipped")} {blocker}", 4000);
                listing.SubmittedOnUtc = DateTime.UtcNow;
                await _listingService.UpdateListingAsync(listing);
            }
            // Null tells the caller the listing was skipped rather than failed.
            return null;
        }

        // A pending asynchronous Allegro operation is awaited before looking for further changes. This
        // keeps failed and abandoned offers out of the upload path until they are published again
        if (!isNew && !string.IsNullOrEmpty(listing.OperationId))
        {
            // The refresh clears OperationId once Allegro reports the operation finished or
            // unknown, and it may change Status, so both are read again right after.
            await RefreshListingAsync(account, listing);
            if (!string.IsNullOrEmpty(listing.OperationId)
                || listing.Status is AllegroListingStatus.Error or AllegroListingStatus.Abandoned or AllegroListingStatus.Removed)
                return null;
        }

        // Settings are only consulted here for ProductMatchMode when a new offer has no catalog
        // match.
        var settings = await LoadSettingsAsync();

        // The base price is resolved for new offers and whenever price uploading is enabled. Price synchronization
        // can be disabled once an offer has been published so that the merchant manages the price directly on Allegro
        string priceWarning = null;
        if (isNew || account.UploadPrices)
        {
            (context.Price, priceWarning) = await _listingBuilder.GetPriceAsync(account, product, context.Combination);
            // When an existing offer gets no price, the upload continues with Price null, and the
            // stored LastPrice is then left untouched further down.
            if (context.Price is null)
            {
                // New offers require a price while existing ones keep their current Allegro price
                if (isNew)
                {
                    await FailListingAsync(account, listing, $"{T("Allegro.Synchronize.PriceFailed")} {priceWarning}");
                    return false;
                }
            }
        }

        // The last argument tells the builder whether the listing belongs to a combination.
        // Existing offers go on even with zero stock, so a quantity of 0 can be uploaded.
        context.Quantity = await _listingBuilder.GetQuantityAsync(account, product, context.Combination, listing.CombinationId > 0);
        if (isNew && context.Quantity <= 0)
        {
            // An out of stock product stays unpublished with a retry time rather than failing for good,
            // so the offer is created once stock reappears. The reason is logged once, not on every run
            var outOfStock = T("Allegro.Synchronize.OutOfStock");
            // Comparing with the stored error keeps the warning to the first run that hits the
            // stock-out.
            if (listing.LastError != outOfStock)
                await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Warning,
                    $"{T("Allegro.Synchronize.Product")} {listing.Sku} {outOfStock}",
                    productId: listing.ProductId, sku: listing.Sku);

            listing.Status = AllegroListingStatus.Error;
            listing.LastError = outOfStock;
            // The one-hour NextAttemptOnUtc puts the listing back in the upload queue later, with
            // Status Error and no failure count.
            listing.NextAttemptOnUtc = DateTime.UtcNow.AddHours(1);
            await _listingService.UpdateListingAsync(listing);
            return null;
        }

        context.CombinationValues = await _listingBuilder.GetCombinationValuesAsync(context.Combination);
        (context.Name, var nameWarning) = AllegroListingBuilder.BuildName(product.Name, context.CombinationValues.Select(item => item.Value));
        if (!string.IsNullOrEmpty(nameWarning))
        {
            await FailListingAsync(account, listing, $"{nameWarning} {T("Allegro.Synchronize.ManualName")} {context.Name}");
            return false;
        }

        // The GTIN identifies the product in Allegro catalog, which makes Allegro link the offer to the
        // existing card instead of asking for product parameters
        context.Gtin = _listingBuilder.GetGtin(product, context.Combination);
        // Catalog lookup and category resolution happen only for new offers, while existing offers
        // reuse the category stored on the listing.
        if (isNew)
        {
            if (!string.IsNullOrEmpty(context.Gtin))
            {
                (context.CatalogProduct, var catalogSearchError) = await FindProductByGtinAsync(account, context.Gtin);
                // A search error fails the listing, whereas a search with no match just leaves
                // CatalogProduct null.
                if (!string.IsNullOrEmpty(catalogSearchError))
                {
                    await FailListingAsync(account, listing, catalogSearchError);
                    return false;
                }
            }

            // Offers are linked to an Allegro catalog card by EAN, which is then also used for parameters
            if (context.CatalogProduct is not null)
                context.CategoryId = context.CatalogProduct.Category?.Id;
            else
            {
                // With the default match mode a new offer without a catalog product is postponed until
                // the card can be resolved automatically
                if (settings.ProductMatchMode == ProductMatchMode.EanOnly)
                {
                    // Skipping under EanOnly keeps the listing from creating its own card and
                    // leaves it waiting for a catalog match.
                    await SkipListingAsync(account, listing, T("Allegro.Synchronize.AwaitingCardMatch"));
                    return null;
                }

                // CreateProduct means Allegro must build a new card from the offer data, which
                // later makes images mandatory.
                context.CreateProduct = true;
                context.CategoryId = await _listingService.GetEffectiveCategoryAsync(account, product.Id, listing);
                // Without a catalog card the category must come from the effective category
                // mapping, so an empty result fails the listing.
                if (string.IsNullOrEmpty(context.CategoryId))
                {
                    await FailListingAsync(account, listing, T("Allegro.Synchronize.CategoryMissing"));
                    return false;
                }
            }
        }
        else
            context.CategoryId = listing.AllegroCategoryId;

        // A catalog-matched card with no category leaves CategoryId null, and then parameter
        // fetching and matching are skipped.
        if (!string.IsNullOrEmpty(context.CategoryId))
        {
            (context.CategoryParameters, var parametersError) = await GetCategoryParametersAsync(account, context.CategoryId);
            // A null parameter list means the category lookup failed, and its companion error text
            // becomes the listing error.
            if (context.CategoryParameters is null)
            {
                await FailListingAsync(account, listing, parametersError);
                return false;
            }

            (context.OfferParameters, context.ProductParameters, var requiredParameters) = await _listingBuilder.MatchParametersAsync(context);
            // Any required parameter left unmatched fails the listing, and duplicate names are
            // collapsed in the message.
            if (requiredParameters.Any())
            {
                await FailListingAsync(account, listing, $"{T("Allegro.Synchronize.ParametersMissing")} {string.Join(", ", requiredParameters.Distinct())}.");
                return false;
            }
        }

        // Images are downloaded when they are relayed on every publication and for new offers,
        // which need them to build the catalog card when the EAN is not in Allegro catalog
        if (account.IncludeImages || context.CreateProduct)
            context.ImageUrls = await _listingBuilder.GetImageUrlsAsync(product, context.Combination, context.Store);

        // New offers cannot be created from a card without publicly accessible images
        if (context.CreateProduct && (context.ImageUrls?.Any() != true))
        {
            // ImageUrls is null when images were not fetched, so the `!= true` test also covers
            // that case.
            await FailListingAsync(account, listing, T("Allegro.Synchronize.ImagesMissing"));
            return false;
        }

        // Without IncludeDescription the context keeps whatever Description it already had.
        if (account.IncludeDescription)
            context.Description = AllegroListingBuilder.ConvertDescription(product.ShortDescription, product.FullDescription);

        // The hash always comes from the patch form of the request, and new offers store it as
        // well. The next run therefore compares like with like and sees no change until the
        // product data changes.
        var hash = AllegroListingBuilder.ComputeDataHash(_listingBuilder.BuildRequest(context, true));
        var utcNow = DateTime.UtcNow;

        if (isNew)
        {
            // New offers are sent in the create form of the request, which differs from the form
            // that was hashed.
            var createRequest = _listingBuilder.BuildRequest(context, false);
            var response = await _allegroHttpClient.CreateProductOfferAsync(account, createRequest);
            // Allegro's errors are formatted against the category parameters, so the message can
            // refer to parameters by name, and the plain response error is the fallback.
            if (!response.IsSuccess)
            {
                await FailListingAsync(account, listing,
                    FormatErrors(response.Errors, context.CategoryParameters) ?? response.Error,
                    SerializeIssues(response.Errors, null), response.FormatDetails());
                return false;
            }

            // Offer data from the response is applied before the 202 handling, so the
            // Location-derived ids below can override it.
            ApplyOffer(listing, response.Data);

            // HTTP 202 only confirms that Allegro queued the creation. The offer id arrives in the Location
            // header, which is saved together with the operation id for the asynchronous status check
            if (response.StatusCode == 202)
            {
                // The offer id is taken from the Location header first, then from the response
                // body, and finally from the id already stored.
                var (offerId, operationId) = AllegroHttpClient.ParseOperationLocation(response.Location);
                listing.OfferId = offerId ?? response.Data?.Id ?? listing.OfferId;
                // The operation id is cut to 100 characters before saving, and a stored operation
                // id makes the next upload await it through RefreshListingAsync.
                listing.OperationId = CommonHelper.EnsureMaximumLength(operationId, 100);
            }

            // Without an offer id the listing could not be tracked or updated later, so the create
            // is treated as failed.
            if (string.IsNullOrEmpty(listing.OfferId))
            {
                await FailListingAsync(account, listing, $"{T("Allegro.Synchronize.ConfirmationUnavailable")} {response.StatusCode}.", null, response.FormatDetails());
                return false;
            }

            listing.Status = AllegroListingStatus.Submitted;
            // `??=` keeps a catalog id that was already stored, and LinkedByGtin records whether
            // this create matched a card.
            listing.CatalogProductId ??= context.CatalogProduct?.Id;
            listing.LinkedByGtin = context.CatalogProduct is not null;
            listing.AllegroCategoryId = context.CategoryId ?? listing.AllegroCategoryId;
            listing.DataHash = hash;
            listing.LastPrice = context.Price;
            listing.LastQuantity = context.Quantity;
            // A successful submission resets the retry counter and clears the retry time.
            listing.Attempts = 0;
            listing.NextAttemptOnUtc = null;
            listing.SubmittedOnUtc = utcNow;
            await _listingService.UpdateListingAsync(listing);

            var successMessage = context.CreateProduct
                ? $"{T("Allegro.Synchronize.Product")} {listing.Sku} - {T("Allegro.Synchronize.OfferCreated")} {listing.OfferId} ({T("Allegro.Synchronize.CardCreated")} {context.CategoryId})."
                : $"{T("Allegro.Synchronize.Product")} {listing.Sku} - {T("Allegro.Synchronize.OfferCreated")} {listing.OfferId} ({T("Allegro.Synchronize.CardMatchedGtin")} {listing.CatalogProductId}, EAN {context.Gtin}).";
            if (response.StatusCode == 202)
                successMessage += $" {T("Allegro.Synchronize.PublicationPending")}";

            // A LastError still set after saving, for example from ApplyOffer or an earlier run,
            // downgrades the log entry to a warning and is appended to it.
            await _logService.LogAsync(account, AllegroLogType.Listing,
                string.IsNullOrEmpty(listing.LastError) ? AllegroLogLevel.Success : AllegroLogLevel.Warning,
                string.IsNullOrEmpty(listing.LastError) ? successMessage : $"{successMessage} {listing.LastError}",
                response.FormatDetails(), productId: listing.ProductId, sku: listing.Sku);
            return true;
        }

        // Hashes are compared case-insensitively. An unchanged offer only gets SubmittedOnUtc
        // stamped and returns null, unless force is set.
        if (!force && string.Equals(listing.DataHash, hash, StringComparison.InvariantCultureIgnoreCase))
        {
            listing.SubmittedOnUtc = utcNow;
            await _listingService.UpdateListingAsync(listing);
            return null;
        }

        var patchResponse = await _allegroHttpClient.UpdateProductOfferAsync(account, listing.OfferId, _listingBuilder.BuildRequest(context, true));
        // On a 409 the change is logged through LogMessageAsync, and the listing is neither saved
        // nor failed.
        if (patchResponse.StatusCode == 409)
        {
            await LogMessageAsync($"{T("Allegro.Synchronize.Product")} {listing.Sku} - {T("Allegro.Synchronize.DataChangedByIntegration")} {listing.OfferId}.");
            return null;
        }

        // A 404 means the offer no longer exists on Allegro. DataHash is cleared so the listing is
        // no longer treated as unchanged, and the log says it will be restored.
        if (patchResponse.StatusCode == 404)
        {
            listing.Status = AllegroListingStatus.Removed;
            listing.LastError = T("Allegro.Synchronize.OfferMissing");
            listing.DataHash = null;
            await _listingService.UpdateListingAsync(listing);

            await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Warning,
                $"{T("Allegro.Synchronize.Product")} {listing.Sku} - {T("Allegro.Synchronize.OfferMissing")} {listing.OfferId} {T("Allegro.Synchronize.WillBeRestored")}",
                patchResponse.FormatDetails(), productId: listing.ProductId, sku: listing.Sku);
            return false;
        }

        if (!patchResponse.IsSuccess)
        {
            await FailListingAsync(account, listing,
                FormatErrors(patchResponse.Errors, context.CategoryParameters) ?? patchResponse.Error,
                SerializeIssues(patchResponse.Errors, null), patchResponse.FormatDetails());
            return false;
        }

        // A 202 on the patch stores the new operation id, so the next run refreshes that operation
        // before sending further changes.
        ApplyOffer(listing, patchResponse.Data);
        if (patchResponse.StatusCode == 202)
            listing.OperationId = CommonHelper.EnsureMaximumLength(AllegroHttpClient.ParseOperationLocation(patchResponse.Location).OperationId, 100);

        listing.Status = AllegroListingStatus.Submitted;
        listing.DataHash = hash;

        // LastPrice is recorded only when prices are uploaded and one was resolved, and
        // LastQuantity only when quantities are uploaded.
        if (account.UploadPrices && context.Price is not null)
            listing.LastPrice = context.Price;
        if (account.UploadQuantities)
            listing.LastQuantity = context.Quantity;

        listing.Attempts = 0;
        listing.NextAttemptOnUtc = null;
        listing.SubmittedOnUtc = utcNow;
        await _listingService.UpdateListingAsync(listing);

        await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Success,
            $"{T("Allegro.Synchronize.Product")} {listing.Sku} - {T("Allegro.Synchronize.OfferUpdated")} {listing.OfferId}.{(patchResponse.StatusCode == 202 ? $" {T("Allegro.Synchronize.ChangesPending")}" : string.Empty)}",
            patchResponse.FormatDetails(), productId: listing.ProductId, sku: listing.Sku);

        return true;
    }
    #endregion
}
