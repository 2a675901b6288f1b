/*
 * Builds an Allegro authorization URL for an account by checking its credentials, resolving a
 * redirect URI, generating and persisting a fresh random state value, and returning either the URL
 * or an error message.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Allegro.Domain;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    public async Task<(string? AuthorizeUrl, string? Error)> CreateAuthorizationLinkAsync(
        AllegroAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        // Credentials are checked first, so a failed check leaves the account's stored state
        // unchanged.
        if (string.IsNullOrWhiteSpace(account.ClientId) || string.IsNullOrWhiteSpace(account.ClientSecret))
            return (null, "Client ID and Client Secret are required.");

        var redirectUri = await GetRedirectUriAsync(account);
        if (string.IsNullOrEmpty(redirectUri))
            return (null,
                    "Could not determine Allegro Redirect URI. Set RedirectUri in settings.json or PublicBaseUrl / PublicBaseUrlLocal in appsettings.");

        // Sixteen random bytes give a 32-character lowercase hex string, and it is saved before
        // the URL is returned.
        account.OAuthState = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        await _accountService.UpdateAccountAsync(account);

        // The state argument joins the account Id and the new value with a colon, for example "7:"
        // followed by the 32 hex characters.
        return (AllegroHttpClient.GetAuthorizeUrl(account, redirectUri,
                                                  $"{account.Id}:{account.OAuthState}"), null);
    }
}
