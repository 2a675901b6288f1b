/*
 * Finishes an OAuth authorization-code connection for an Allegro account by exchanging the code
 * for tokens and storing the refresh token. It then reads the seller profile and the marketplace
 * list to fill the seller, marketplace, currency and language fields, using defaults where data is
 * missing. A failed exchange is saved, logged and returned as the error. Any later problem only
 * turns the final log into a warning, and the method returns null.
 */
#region usings

using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Services.Configuration;

#endregion

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Represents Allegro manager
/// </summary>
public partial class AllegroManager
{
    #region OAuth and account connection

    /// <summary>
    /// Complete the OAuth connection and fill the available seller, marketplace and currency data
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="code">Authorization code</param>
    /// <returns>Error message or null</returns>
    public async Task<string> ConnectOAuthAccountAsync(AllegroAccount account, string code)
    {
        ArgumentNullException.ThrowIfNull(account, "Account is required.");

        // The same redirect URI as the authorization request is sent with the code exchange,
        // because the OAuth code grant requires the two to match.
        var redirectUri = await GetRedirectUriAsync(account);
        var exchangeResponse = await _allegroHttpClient.ExchangeAuthorizationCodeAsync(account, code, redirectUri, null);
        var (tokenResponse, error) = (exchangeResponse.Data, exchangeResponse.Error);
        // Only a null token payload counts as failure here, and the pending OAuth state is cleared
        // on this path as well as on success.
        if (tokenResponse == null)
        {
            account.OAuthState = null;
            account.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            await _accountService.UpdateAccountAsync(account);

            await _logService.LogAsync(account,
                AllegroLogType.Connection,
                AllegroLogLevel.Error,
                $"Allegro account {account.Name}: the OAuth connection failed. {error}");

            return error;
        }

        account.RefreshToken = tokenResponse.RefreshToken;
        // The refresh token is written through its own service call right after the exchange,
        // before the profile and marketplace calls that follow.
        await _accountService.UpdateRefreshTokenAsync(account.Id, tokenResponse.RefreshToken);

        account.OAuthState = null;
        account.LastError = null;
        account.ConnectedOnUtc = DateTime.UtcNow;

        var meResponse = await _allegroHttpClient.GetMeAsync(account);
        // A failed profile call does not abort the connection: its error goes to LastError and the
        // account keeps any seller fields it already had.
        if (meResponse.IsSuccess && meResponse.Data != null)
        {
            account.SellerId = CommonHelper.EnsureMaximumLength(meResponse.Data.Id, 50);
            account.SellerLogin = CommonHelper.EnsureMaximumLength(meResponse.Data.Login, 100);
            account.MarketplaceId = CommonHelper.EnsureMaximumLength(meResponse.Data.BaseMarketplace?.Id, 20);
        }
        else
            account.LastError = CommonHelper.EnsureMaximumLength($"Seller data pulling error: {meResponse.Error}", 4000);

        // Falls back to the default marketplace when the profile gave none or failed, so the
        // lookup below always has an id to match.
        account.MarketplaceId = string.IsNullOrWhiteSpace(account.MarketplaceId)
            ? AllegroDefaults.DefaultMarketplace
            : account.MarketplaceId;

        var marketplacesResponse = await _allegroHttpClient.GetMarketplacesAsync(account);
        // The marketplace is matched ignoring case. A failed or empty marketplace response leaves
        // it null, so currency and language fall back to their defaults without setting LastError.
        var marketplace = marketplacesResponse.Data?.Marketplaces?
            .FirstOrDefault(item => string.Equals(item.Id, account.MarketplaceId, StringComparison.OrdinalIgnoreCase));

        account.CurrencyCode = CommonHelper.EnsureMaximumLength(marketplace?.Currencies?.Base?.Code, 3)
            ?? AllegroDefaults.DefaultCurrencyCode;

        account.Language = CommonHelper.EnsureMaximumLength(marketplace?.Languages?.OfferCreation?.FirstOrDefault()?.Code, 10)
            ?? AllegroDefaults.DefaultLanguage;

        await _accountService.UpdateAccountAsync(account);
        // Entries under the plugin cache prefix are dropped after the save, so later reads rebuild
        // them from the updated account.
        await _staticCacheManager.RemoveByPrefixAsync(AllegroDefaults.CacheKeyPrefix);

        // The level is Success only when LastError stayed empty, which here means the profile call
        // succeeded.
        await _logService.LogAsync(account,
            AllegroLogType.Connection,
            string.IsNullOrEmpty(account.LastError) ? AllegroLogLevel.Success : AllegroLogLevel.Warning,
            $"Allegro account {account.Name}: connected as {account.SellerLogin}, marketplace {account.MarketplaceId}, currency {account.CurrencyCode}, language {account.Language}. " +
            (string.IsNullOrEmpty(account.LastError) ? string.Empty : $"Errors: {account.LastError}"),
            $"{meResponse.FormatDetails()}{Environment.NewLine}{Environment.NewLine}{marketplacesResponse.FormatDetails()}");

        return null;
    }

    #endregion
}
