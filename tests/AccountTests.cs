/*
 * Checks the account model validator and AllegroAccountService against the TestHost fixture. The
 * theory builds a model that passes validation, applies one named change from _changes, and
 * compares the distinct property names in the errors with the single expected name, or with none.
 * The facts insert accounts through the service and then check three things: lookup by OAuth
 * state, that a refresh-token update survives a later save of an older copy, and that deleting one
 * account removes its listings, category maps, orders and order items while a second account keeps
 * its own. xUnit gives every test in the class the same TestHost instance through IClassFixture.
 */
using FluentValidation;
using LinqToDB.Async;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Allegro.Tests;

/// <summary>
/// AccountValidator rules and AllegroAccountService on the real repository
/// </summary>
public class AccountTests : IClassFixture<TestHost>
{
    protected readonly TestHost _host;

    public AccountTests(TestHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Each key must match the first InlineData argument of the theory, so adding a case needs an
    /// entry here and a row there. "no name" sets a single space, so the name rule is expected to
    /// reject whitespace and not only empty text. "secret stored" expects no error, so a missing
    /// ClientSecret is accepted once HasClientSecret is true.
    /// </summary>
    private static readonly Dictionary<string, Action<AccountModel>> _changes = new()
    {
        ["valid"] = _ => { },
        ["no name"] = model => model.Name = " ",
        ["no store"] = model => model.StoreId = 0,
        ["no client id"] = model => model.ClientId = "",
        ["no secret"] = model => model.ClientSecret = null,
        ["secret stored"] = model => { model.ClientSecret = null; model.HasClientSecret = true; },
        ["country of three letters"] = model => model.LocationCountryCode = "POL",
        ["PL without province"] = model => model.LocationProvince = "",
        ["PL post code"] = model => model.LocationPostCode = "31000",
        ["foreign location"] = model => { model.LocationCountryCode = "DE"; model.LocationCity = "Berlin"; model.LocationProvince = null; model.LocationPostCode = "10115"; },
        ["importing without email"] = model => model.ImportOrders = true,
        ["bad email without import"] = model => model.VirtualCustomerEmail = "orders-at-shop",
        ["tracking without carrier"] = model => model.UploadTracking = true
    };

    /// <summary>
    /// The second argument names the one property expected to fail, or is null when the model must
    /// pass. "bad email without import" expects an error while ImportOrders stays false, so the
    /// e-mail format is checked even when orders are not imported.
    /// </summary>
    [Theory]
    [InlineData("valid", null)]
    [InlineData("no name", nameof(AccountModel.Name))]
    [InlineData("no store", nameof(AccountModel.StoreId))]
    [InlineData("no client id", nameof(AccountModel.ClientId))]
    [InlineData("no secret", nameof(AccountModel.ClientSecret))]
    [InlineData("secret stored", null)]
    [InlineData("country of three letters", nameof(AccountModel.LocationCountryCode))]
    [InlineData("PL without province", nameof(AccountModel.LocationProvince))]
    [InlineData("PL post code", nameof(AccountModel.LocationPostCode))]
    [InlineData("foreign location", null)]
    [InlineData("importing without email", nameof(AccountModel.VirtualCustomerEmail))]
    [InlineData("bad email without import", nameof(AccountModel.VirtualCustomerEmail))]
    [InlineData("tracking without carrier", nameof(AccountModel.DefaultCarrierId))]
    public async Task Validator_RejectsWhatTheRulesReject(string change, string invalidProperty)
    {
        //the values the create page proposes (country PL, as the controller stores it)
        var model = new AccountModel
        {
            Name = "Shop", StoreId = _host.StoreId, ClientId = "demo-client", ClientSecret = "demo-secret",
            LocationCity = "Kraków", LocationPostCode = "31-000", LocationProvince = "małopolskie",
            LocationCountryCode = AllegroDefaults.DefaultLocationCountryCode
        };
        // A change name that is missing from _changes throws KeyNotFoundException, so that case
        // fails instead of passing silently.
        _changes[change](model);

        var result = await _host.Get<IValidator<AccountModel>>().ValidateAsync(model);

        // Distinct lets several failing rules on the same property count as one name. Any error on
        // a second property makes the sequences differ, so each change must break exactly the
        // property it targets.
        Assert.Equal(invalidProperty is null ? [] : [invalidProperty], result.Errors.Select(error => error.PropertyName).Distinct());
    }

    [Fact]
    public async Task FindsAccountByOAuthState()
    {
        var service = _host.Get<AllegroAccountService>();
        var account = new AllegroAccount { Name = "State", StoreId = _host.StoreId, OAuthState = "a1b2c3" };
        await service.InsertAccountAsync(account);

        // The state passes only as "{account id}:{stored state}". One changed character, or the
        // bare state without the id prefix, must give null.
        Assert.Equal(account.Id, (await service.GetByOAuthStateAsync($"{account.Id}:a1b2c3"))?.Id);
        Assert.Null(await service.GetByOAuthStateAsync($"{account.Id}:a1b2c4"));
        Assert.Null(await service.GetByOAuthStateAsync("a1b2c3"));
    }

    [Fact]
    public async Task RefreshTokenUpdate_IsKeptWhenAccountIsSaved()
    {
        var service = _host.Get<AllegroAccountService>();
        var account = new AllegroAccount { Name = "Tokens", StoreId = _host.StoreId, RefreshToken = "old" };
        await service.InsertAccountAsync(account);

        // The in-memory account still holds RefreshToken "old" when UpdateAccountAsync runs, so
        // the assertion requires that saving the edited name leaves the rotated token in storage.
        await _host.Get<AllegroAccountService>().UpdateRefreshTokenAsync(account.Id, "rotated");
        //an edit made on the copy read before the rotation
        account.Name = "Tokens edited";
        await _host.Get<AllegroAccountService>().UpdateAccountAsync(account);

        var saved = await _host.Get<AllegroAccountService>().GetAccountByIdAsync(account.Id);
        Assert.Equal(("Tokens edited", "rotated"), (saved.Name, saved.RefreshToken));
    }

    [Fact]
    public async Task DeleteAccount_RemovesItsListingsMapsOrdersAndItems()
    {
        var scope = _host.Scope();
        var service = scope.GetRequiredService<AllegroAccountService>();
        var accounts = new[] { new AllegroAccount { Name = "Deleted", StoreId = _host.StoreId }, new AllegroAccount { Name = "Kept", StoreId = _host.StoreId } };
        foreach (var account in accounts)
        {
            await service.InsertAccountAsync(account);
            // Every account gets one listing, one category map and one order with one item. The
            // SKU prefix and the account names let the checks below pick out these rows.
            await scope.GetRequiredService<IRepository<AllegroListing>>().InsertAsync(new AllegroListing { AccountId = account.Id, ProductId = 1, Sku = "SKU-" + account.Id });
            await scope.GetRequiredService<IRepository<AllegroCategoryMap>>().InsertAsync(new AllegroCategoryMap { AccountId = account.Id, CategoryId = 1, AllegroCategoryId = "165" });
            // A new Guid gives each order its own CheckoutFormId, so repeated runs never reuse a
            // value.
            var order = new AllegroOrder { AccountId = account.Id, StoreId = _host.StoreId, CheckoutFormId = Guid.NewGuid().ToString() };
            await scope.GetRequiredService<IRepository<AllegroOrder>>().InsertAsync(order);
            await scope.GetRequiredService<IRepository<AllegroOrderItem>>().InsertAsync(new AllegroOrderItem { AllegroOrderId = order.Id, LineItemId = "line" });
        }

        await service.DeleteAccountAsync(accounts[0]);

        var check = _host.Scope();
        // The helper runs the projection on the table taken from the second scope, check. Distinct
        // folds repeated ids, for example two items of one order, into one, so the result compares
        // directly with the expected ids.
        async Task<int[]> AccountIdsAsync<T>(Func<IQueryable<T>, IQueryable<int>> select) where T : Nop.Core.BaseEntity =>
            (await select(check.GetRequiredService<IRepository<T>>().Table).ToListAsync()).Distinct().ToArray();
        // Read after the delete, this gives the ids of the kept account's orders, which are the
        // only order ids the items may still point to.
        var orderIds = await AccountIdsAsync<AllegroOrder>(orders => orders.Where(order => order.AccountId == accounts[1].Id).Select(order => order.Id));
        int[] kept = [accounts[1].Id];

        // Filtering by the two names and by the "SKU-" prefix limits these reads to rows this test
        // inserted. The next three checks read the whole table.
        Assert.Equal(kept, await AccountIdsAsync<AllegroAccount>(table => table.Where(a => a.Name == "Deleted" || a.Name == "Kept").Select(a => a.Id)));
        Assert.Equal(kept, await AccountIdsAsync<AllegroListing>(table => table.Where(l => l.Sku.StartsWith("SKU-")).Select(l => l.AccountId)));
        Assert.Equal(kept, await AccountIdsAsync<AllegroCategoryMap>(table => table.Select(m => m.AccountId)));
        Assert.Equal(kept, await AccountIdsAsync<AllegroOrder>(table => table.Select(o => o.AccountId)));
        Assert.Equal(orderIds, await AccountIdsAsync<AllegroOrderItem>(table => table.Select(i => i.AllegroOrderId)));
    }
}
