using MelveVo.Plugin.Marketplace.Allegro.Services;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Allegro.Tests;

/// <summary>
/// Issue 3: the Allegro client against the replacement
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
        Assert.True(AllegroAccountService.IsConnected(account));
    }
}
