/*
 * Turns Allegro plugin data into admin view data: account selector items with a resolved selected
 * id, per-listing display models, and notification text for mass-run results. The account service
 * supplies the account list and currency codes. The localization service supplies the labels: the
 * inactive marker, listing type, listing status, run messages and the caller-chosen summary
 * resource. Stored UTC dates are converted to the current user's time, and offer and catalog links
 * are built for production or sandbox. The static GetAccountDisplayName is reused by the selector
 * method, so selector text follows the same format. Instances keep no state beyond the injected
 * services, so the methods need no particular call order.
 */
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Catalog;
using Nop.Services.Helpers;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;

/// <summary>
/// Translates plugin components into models and shared rendering lists.
/// </summary>
public class AllegroModelFactory
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly AllegroAccountService _accountService;

    public AllegroModelFactory(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        AllegroAccountService accountService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _accountService = accountService;
    }

    /// <summary>
    /// Gets the text shown for an account in admin selectors.
    /// </summary>
    /// <param name="account">Account.</param>
    /// <returns>Display name.</returns>
    public static string GetAccountDisplayName(AllegroAccount account)
    {
        // The ternary yields null for non-sandbox accounts, and the whitespace filter drops it
        // along with a blank login. For example, login "shop1" on sandbox gives "Name [shop1 |
        // sandbox]". A blank login on production leaves details empty, so only the name is
        // returned.
        var details = string.Join(" | ", new[] { account.SellerLogin, account.UseSandbox ? "sandbox" : null }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        return string.IsNullOrEmpty(details) ? account.Name : $"{account.Name} [{details}]";
    }

    /// <summary>
    /// Prepares account selector items and returns the effective selected account.
    /// </summary>
    /// <param name="items">Target items list.</param>
    /// <param name="accountId">Selected account id.</param>
    /// <returns>Selected account id.</returns>
    public virtual async Task<int> PrepareAccountsAsync(IList<SelectListItem> items, int accountId)
    {
        var accounts = await _accountService.GetAllAccountsAsync(false);
        // An id missing from the list, such as 0 or a removed account, falls back to the first
        // active account, then to the first account of any state, then to 0 when there are no
        // accounts. Callers should use the returned id rather than their input, because only the
        // returned id is marked selected.
        if (!accounts.Any(account => account.Id == accountId))
            accountId = (accounts.FirstOrDefault(account => account.Active) ?? accounts.FirstOrDefault())?.Id ?? 0;

        // The inactive label is fetched once before the loop. It is appended in parentheses only
        // to inactive accounts, after the display name.
        var inactive = await _localizationService.GetResourceAsync("MelveVo.Allegro.Common.Inactive");
        foreach (var account in accounts)
        {
            var text = GetAccountDisplayName(account);
            if (!account.Active)
                text = $"{text} ({inactive})";

            // Items are appended to the caller's list without clearing it, so any entries already
            // there are kept ahead of the accounts.
            items.Add(new SelectListItem(text, account.Id.ToString(), account.Id == accountId));
        }

        return accountId;
    }

    /// <summary>
    /// Prepares listing list model.
    /// </summary>
    /// <param name="listing">Listing.</param>
    /// <param name="product">Product.</param>
    /// <param name="account">Account.</param>
    /// <returns>Model.</returns>
    public virtual async Task<ListingModel> PrepareListingModelAsync(AllegroListing listing, Product product, AllegroAccount account)
    {
        // Without an account, offer and catalog links are built for production rather than
        // sandbox.
        var useSandbox = account?.UseSandbox ?? false;
        // Only a positive combination id selects the combination label. Zero or less is shown as a
        // product listing.
        var listingType = listing.CombinationId > 0
            ? "Combination"
            : "Product";

        // A missing product shows as "#" plus the id, for example "#42". The category override is
        // shown only while no offer id exists; after that, the stored category is shown. The price
        // uses two invariant decimals followed by the account currency, for example 12.5 becomes
        // "12.50" plus the code. Trim drops the trailing space when the code is empty. The next
        // attempt is shown only for listings in Error status.
        return new ListingModel
        {
            Id = listing.Id,
            AccountId = listing.AccountId,
            ProductId = listing.ProductId,
            ProductName = product?.Name ?? $"#{listing.ProductId}",
            CombinationId = listing.CombinationId,
            Type = await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.ListingType." + listingType),
            Sku = listing.Sku,
            OfferId = listing.OfferId,
            OfferUrl = string.IsNullOrEmpty(listing.OfferId) ? null : AllegroDefaults.GetOfferUrl(listing.OfferId, useSandbox),
            CatalogProductId = listing.CatalogProductId,
            CatalogProductUrl = string.IsNullOrEmpty(listing.CatalogProductId) ? null : AllegroDefaults.GetProductUrl(listing.CatalogProductId, useSandbox),
            LinkedByGtin = listing.LinkedByGtin,
            AllegroCategoryId = string.IsNullOrEmpty(listing.CategoryOverride) || !string.IsNullOrEmpty(listing.OfferId)
                ? listing.AllegroCategoryId
                : listing.CategoryOverride,
            HasCategoryOverride = !string.IsNullOrEmpty(listing.CategoryOverride),
            StatusId = listing.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(listing.Status),
            PublicationStatus = string.Join(" ", new[] { listing.PublicationStatus, listing.EndedBy }
                .Where(part => !string.IsNullOrWhiteSpace(part))),
            LastPrice = listing.LastPrice == null ? null : $"{listing.LastPrice.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} {AllegroAccountService.GetCurrencyCode(account)}".Trim(),
            LastQuantity = listing.LastQuantity,
            LastError = listing.LastError,
            LastIssues = listing.LastIssues,
            Attempts = listing.Attempts,
            NextAttemptOn = listing.NextAttemptOnUtc.HasValue && listing.Status == AllegroListingStatus.Error
                ? await _dateTimeHelper.ConvertToUserTimeAsync(listing.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                : null,
            SubmittedOn = listing.SubmittedOnUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(listing.SubmittedOnUtc.Value, DateTimeKind.Utc)
                : null,
            LastStatusCheck = listing.LastStatusCheckUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(listing.LastStatusCheckUtc.Value, DateTimeKind.Utc)
                : null,
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(listing.UpdatedOnUtc, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Converts a mass-operation result into a notification message and success flag.
    /// </summary>
    /// <param name="result">Mass-operation result.</param>
    /// <param name="resourceName">Plural resource key used when items were processed.</param>
    /// <returns>Message and success flag.</returns>
    public virtual async Task<(string Message, bool Success)> FormatRunResultAsync(AllegroRunResult result, string resourceName)
    {
        // A busy run reports only the in-progress message with false and ignores the counts.
        if (result.IsBusy)
            return (await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.Listings.RunInProgress"), false);

        // The resource string receives processed, succeeded, failed and skipped as placeholders 0
        // to 3, in that order.
        var message = string.Format(await _localizationService.GetResourceAsync(resourceName),
            result.Processed, result.Succeeded, result.Failed, result.Skipped);

        if (result.Errors.Any())
            message += Environment.NewLine + string.Join(Environment.NewLine, result.Errors);

        // Success needs both zero failures and no error text. For example, Failed 0 with one error
        // message still returns false.
        return (message, result.Failed == 0 && !result.Errors.Any());
    }
}
