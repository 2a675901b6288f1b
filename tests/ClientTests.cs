/*
 * Tests AllegroHttpClient against the replacement API that the test host serves: connecting by
 * OAuth, rotating refresh tokens, reading API and OAuth error bodies, and retrying server errors.
 * Each test connects its own account through ConnectAccountAsync. A test clears the cached access
 * token when it needs the client to go back to the token endpoint.
 */
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Allegro.Tests;

/// <summary>
/// The Allegro client against the replacement
/// </summary>
public class ClientTests : IClassFixture<TestHost>
{
    protected readonly TestHost _host;

    public ClientTests(TestHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task ConnectByOAuth_SavesTokenAndSellerData()
    {
        var account = await _host.ConnectAccountAsync();

        Assert.False(string.IsNullOrEmpty(account.RefreshToken));
        Assert.Null(account.OAuthState);
        Assert.NotNull(account.ConnectedOnUtc);
        Assert.False(string.IsNullOrEmpty(account.SellerLogin));
        Assert.Null(account.LastError);
    }

    [Fact]
    public async Task TokenRenewal_SavesRotatedRefreshToken_OldOneRefused()
    {
        var account = await _host.ConnectAccountAsync();
        var oldRefreshToken = account.RefreshToken;
        // Dropping the cached access token forces GetAccessTokenAsync to use the refresh token
        // grant instead of returning the token from the connection.
        AllegroHttpClient.ClearAccessToken(account);

        var (token, error) = await _host.Get<AllegroHttpClient>().GetAccessTokenAsync(account);

        Assert.Null(error);
        Assert.False(string.IsNullOrEmpty(token));
        // The token is read back through the account service, which shows that the rotated token
        // was saved and not only set on the object.
        var saved = await _host.Get<AllegroAccountService>().GetRefreshTokenAsync(account.Id);
        Assert.NotEqual(oldRefreshToken, saved);
        Assert.False(string.IsNullOrEmpty(saved));

        //the same application with the old refresh token is refused
        var stale = new AllegroAccount { ClientId = account.ClientId, ClientSecret = account.ClientSecret, RefreshToken = oldRefreshToken };
        AllegroHttpClient.ClearAccessToken(stale);
        (token, error) = await _host.Get<AllegroHttpClient>().GetAccessTokenAsync(stale);
        Assert.Null(token);
        Assert.Contains("invalid_grant", error);
    }

    [Fact]
    public async Task ApiErrors_AreReadIntoTheResponse()
    {
        var account = await _host.ConnectAccountAsync();
        var client = _host.Get<AllegroHttpClient>();

        // A request carrying only a name has no shipping rates, which the replacement rejects with
        // a 422 and a list of errors.
        var offer = await client.CreateProductOfferAsync(account, new ProductOfferRequest { Name = "Offer without anything" });

        Assert.False(offer.IsSuccess);
        Assert.Equal(422, offer.StatusCode);
        Assert.False(string.IsNullOrEmpty(offer.TraceId));
        Assert.Contains(offer.Errors, apiError => apiError.Code == "MissingShippingRates" && apiError.Path == "delivery.shippingRates.id");
        // The combined Error text puts each error's message before its path in parentheses.
        Assert.Contains("Shipping rates are required (delivery.shippingRates.id)", offer.Error);

        //an OAuth error has another form
        var (success, error) = await client.CheckAccessDataAsync(new AllegroAccount { ClientId = "demo-client", ClientSecret = "wrong" });
        Assert.False(success);
        Assert.Equal("invalid_client: Bad client credentials", error);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ServerErrors_AreRetried(bool failEveryAttempt)
    {
        var account = await _host.ConnectAccountAsync();
        // With one fault fewer than MaxAttemptsPerRequest, the last attempt reaches the normal
        // handler and succeeds. For example, with a limit of 3, two 503s are followed by a 200.
        // With the full count every attempt fails, and the final 503 is returned.
        await TestHost.AddFaultAsync("/me", 503, failEveryAttempt ? AllegroDefaults.MaxAttemptsPerRequest : AllegroDefaults.MaxAttemptsPerRequest - 1);

        var me = await _host.Get<AllegroHttpClient>().GetMeAsync(account);

        Assert.Equal(failEveryAttempt ? 503 : 200, me.StatusCode);
        Assert.Equal(!failEveryAttempt, me.IsSuccess);
        Assert.Equal(failEveryAttempt ? null : account.SellerId, me.Data?.Id);
    }
}
