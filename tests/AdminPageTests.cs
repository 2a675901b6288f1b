/*
 * Tests the plugin's admin controllers and its configuration validator against the shared TestHost
 * fixture. Controller<T> builds each controller from a fresh host scope and gives it just enough
 * HTTP context, temp data and URL helper to run an action outside a real request. Json turns a
 * grid action's JsonResult into a JsonElement, so the tests read property names and values as a
 * browser would receive them. Tests insert their own accounts, products and records and filter by
 * the new account's id, so rows left by other tests in the shared database stay out of the
 * results.
 */
using System.Text.Json;
using FluentValidation;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Controllers;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Messages;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Allegro.Tests;

/// <summary>
/// The admin pages through their controllers, and the configuration validator
/// </summary>
public class AdminPageTests : IClassFixture<TestHost>
{
    /// <summary>
    /// xUnit creates one fixture for the whole class, so data inserted by one test stays visible to
    /// the others.
    /// </summary>
    protected readonly TestHost _host;

    public AdminPageTests(TestHost host)
    {
        _host = host;
    }

    //a controller as one request of the host gets it
    private T Controller<T>() where T : Controller
    {
        // Each call takes a new scope, so a second controller in the same test reads through its
        // own scoped services rather than the first controller's.
        var scope = _host.Scope();
        // ActivatorUtilities fills the constructor parameters from the scope, so the controller
        // type itself does not have to be registered in the container.
        var controller = ActivatorUtilities.CreateInstance<T>(scope);
        // RequestServices is the same scope as the constructor's, so services an action resolves
        // through HttpContext are the instances the test reads back, as the debug log test does
        // with the notification service.
        controller.ControllerContext = new ControllerContext(new ActionContext(new DefaultHttpContext { RequestServices = scope },
            new Microsoft.AspNetCore.Routing.RouteData(), new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor()));
        // Temp data is backed by NoTempData, so actions that write to TempData need no session or
        // cookie storage.
        controller.TempData = new TempDataDictionary(controller.HttpContext, new NoTempData());
        // URL helpers work over the empty route data of the context built above.
        controller.Url = new Microsoft.AspNetCore.Mvc.Routing.UrlHelper(controller.ControllerContext);

        return controller;
    }

    /// <summary>
    /// A temp data provider that starts each request empty and throws away whatever is saved.
    /// </summary>
    private class NoTempData : ITempDataProvider
    {
        public IDictionary<string, object> LoadTempData(HttpContext context) => new Dictionary<string, object>();

        public void SaveTempData(HttpContext context, IDictionary<string, object> values) { }
    }

    /// <summary>
    /// Fails the test unless the action returned a JsonResult. The value is round-tripped with
    /// default System.Text.Json options, which keep C# property casing, so model grids are read as
    /// "Data" and "Id" while anonymous answers keep "success" and "message".
    /// </summary>
    private static JsonElement Json(IActionResult result) => JsonSerializer.SerializeToElement(Assert.IsType<JsonResult>(result).Value);

    /// <summary>
    /// A random six-character hex suffix keeps the account name unique, and the grid tests filter
    /// by this account's id to see only the rows they add.
    /// </summary>
    private async Task<AllegroAccount> AccountAsync()
    {
        var account = new AllegroAccount { Name = "Grid " + Guid.NewGuid().ToString("N")[..6], Active = true, StoreId = _host.StoreId, ShippingRatesId = "sr-standard" };
        await _host.Get<AllegroAccountService>().InsertAccountAsync(account);

        return account;
    }

    [Fact]
    public async Task Configuration_SavedThenReadBack()
    {
        var posted = new ConfigurationModel
        {
            showDebugInfo = true, StoreUrl = " https://shop.example.test/ ", ProductMatchModeId = (int)ProductMatchMode.EanOrCreateProduct,
            LogModeId = (int)IntegrationLogMode.WarningsAndErrors, LogRetentionDays = 7, PiiRetentionDays = 14, MaxAttempts = 3,
            ListingsPerRun = 20, PriceQuantityPerRun = 40
        };

        // A valid save answers with a redirect. A second controller then renders the GET action,
        // whose model must carry every saved value.
        Assert.IsType<RedirectToActionResult>(await Controller<AllegroController>().Configuration(posted));
        var shown = Assert.IsType<ConfigurationModel>(Assert.IsType<ViewResult>(await Controller<AllegroController>().Configuration()).Model);

        Assert.Equal((true, "https://shop.example.test/", posted.ProductMatchModeId, posted.LogModeId, 7, 14, 3, 20, 40),
            (shown.showDebugInfo, shown.StoreUrl, shown.ProductMatchModeId, shown.LogModeId, shown.LogRetentionDays, shown.PiiRetentionDays,
                shown.MaxAttempts, shown.ListingsPerRun, shown.PriceQuantityPerRun));
        // The page's model lists the plugin's schedule tasks, and exactly four of them must report
        // that they exist.
        Assert.Equal(4, shown.ScheduleTasks.Count(task => task.Exists));

        //a rejected model is shown again and not saved
        var rejected = Assert.IsType<ViewResult>(await Controller<AllegroController>().Configuration(posted with { MaxAttempts = 0 }));
        // A MaxAttempts of 0 breaks a validation rule, so the action returns the view instead of
        // redirecting.
        Assert.False(rejected.ViewData.ModelState.IsValid);
        // The stored value is still the 3 from the first post.
        Assert.Equal(3, (await _host.Get<AllegroManager>().LoadSettingsAsync()).MaxAttempts);
    }

    /// <summary>
    /// Each row names one change to an otherwise valid model and the single property expected to
    /// fail, or null for none. The "" and "blank URL" rows both expect no errors, so a blank store
    /// URL passes.
    /// </summary>
    [Theory]
    [InlineData("", null)]
    [InlineData("blank URL", null)]
    [InlineData("ftp URL", nameof(ConfigurationModel.StoreUrl))]
    [InlineData("no URL", nameof(ConfigurationModel.StoreUrl))]
    [InlineData("log", nameof(ConfigurationModel.LogRetentionDays))]
    [InlineData("pii", nameof(ConfigurationModel.PiiRetentionDays))]
    [InlineData("attempts", nameof(ConfigurationModel.MaxAttempts))]
    [InlineData("listings", nameof(ConfigurationModel.ListingsPerRun))]
    [InlineData("updates", nameof(ConfigurationModel.PriceQuantityPerRun))]
    public async Task ConfigurationValidator_RejectsWhatTheRulesReject(string change, string invalidProperty)
    {
        // The three counters start at 1, the lowest value the rules accept. The retention days
        // keep the model's own defaults.
        var model = new ConfigurationModel { StoreUrl = TestHost.StoreUrl, MaxAttempts = 1, ListingsPerRun = 1, PriceQuantityPerRun = 1 };
        // The discard arm covers the "" row and leaves the valid model unchanged.
        model = change switch
        {
            "blank URL" => model with { StoreUrl = " " },
            "ftp URL" => model with { StoreUrl = "ftp://shop.example.test/" },
            "no URL" => model with { StoreUrl = "shop.example.test" },
            "log" => model with { LogRetentionDays = -1 },
            "pii" => model with { PiiRetentionDays = -1 },
            "attempts" => model with { MaxAttempts = 0 },
            "listings" => model with { ListingsPerRun = 0 },
            "updates" => model with { PriceQuantityPerRun = 0 },
            _ => model
        };

        // The validator is resolved from the host's container rather than constructed by the test.
        var result = await _host.Get<IValidator<ConfigurationModel>>().ValidateAsync(model);

        // Distinct collapses several failed rules on one property into a single name, so the test
        // checks which properties fail rather than how many rules fire.
        Assert.Equal(invalidProperty is null ? [] : [invalidProperty], result.Errors.Select(error => error.PropertyName).Distinct());
    }

    [Fact]
    public async Task DebugLog_ClearedThenDownloaded_SaysItIsEmpty()
    {
        // Clearing first makes the log empty whatever earlier tests wrote to it.
        Assert.IsType<RedirectToActionResult>(await Controller<AllegroLogController>().ClearDebugLog());
        // A separate controller gives the download its own scope, so the notification list read
        // below holds only what the download reported.
        var controller = Controller<AllegroLogController>();

        Assert.IsType<RedirectToActionResult>(await controller.DownloadDebugLog());
        // The cast expects the host's INotificationService to be the concrete NotificationService,
        // whose Notifications collection records each message. Exactly one message must have been
        // added.
        var notification = Assert.Single(((NotificationService)controller.HttpContext.RequestServices.GetRequiredService<INotificationService>()).Notifications);
        Assert.Equal((NotifyType.Error, "The debug log is empty."), (notification.Type, notification.Message));
    }

    [Fact]
    public async Task ListingGrid_FilteredByStatus()
    {
        var account = await AccountAsync();
        var product = new Product { Name = "Grid product", Sku = "GRID-1", ProductType = ProductType.SimpleProduct, Published = true };
        await _host.Get<IProductService>().InsertProductAsync(product);
        // This builds four listings with CombinationId 0 to 3 and SKUs GRID-0 to GRID-3. Only
        // indexes 1 and 2 have Error status.
        var listings = new[] { AllegroListingStatus.Active, AllegroListingStatus.Error, AllegroListingStatus.Error, AllegroListingStatus.Pending }
            .Select((status, index) => new AllegroListing { AccountId = account.Id, ProductId = product.Id, CombinationId = index, Sku = $"GRID-{index}", Status = status })
            .ToList();
        foreach (var listing in listings)
            await _host.Get<AllegroListingService>().InsertListingAsync(listing);

        var grid = Json(await Controller<AllegroListingController>().ListingList(new ListingSearchModel
        {
            AccountId = account.Id, StatusId = (int)AllegroListingStatus.Error, Length = 50
        }));

        var rows = grid.GetProperty("Data").EnumerateArray().ToList();
        // The two Error rows come back in reverse insertion order: listing 2, then listing 1.
        Assert.Equal([listings[2].Id, listings[1].Id], rows.Select(row => row.GetProperty("Id").GetInt32()));
        // Each row carries the joined product name and the status as its enum name rather than its
        // number.
        Assert.All(rows, row => Assert.Equal(("Grid product", "Error"), (row.GetProperty("ProductName").GetString(), row.GetProperty("Status").GetString())));
        // RecordsTotal counts the rows after filtering, 2 rather than the 4 inserted.
        Assert.Equal(2, grid.GetProperty("RecordsTotal").GetInt32());
    }

    [Fact]
    public async Task OrderGrid_FilteredByImportStatus()
    {
        var account = await AccountAsync();
        var repository = _host.Get<IRepository<AllegroOrder>>();
        // Each order has one of three import statuses, and a unique checkout form id so it can be
        // recognised in the grid.
        var orders = new[] { AllegroOrderImportStatus.Imported, AllegroOrderImportStatus.Failed, AllegroOrderImportStatus.Skipped }
            .Select(status => new AllegroOrder { AccountId = account.Id, StoreId = _host.StoreId, CheckoutFormId = Guid.NewGuid().ToString(), ImportStatus = status, UpdatedOnUtc = DateTime.UtcNow })
            .ToList();
        foreach (var order in orders)
            await repository.InsertAsync(order);

        var grid = Json(await Controller<AllegroOrderController>().OrderList(new AllegroOrderSearchModel
        {
            AccountId = account.Id, ImportStatusId = (int)AllegroOrderImportStatus.Failed, Length = 50
        }));

        var row = Assert.Single(grid.GetProperty("Data").EnumerateArray());
        // The row shows the import status as text and the account's name joined in from the
        // account table.
        Assert.Equal((orders[1].CheckoutFormId, "Failed", account.Name), (row.GetProperty("CheckoutFormId").GetString(),
            row.GetProperty("ImportStatus").GetString(), row.GetProperty("AccountName").GetString()));
    }

    [Fact]
    public async Task LogGrid_FilteredByLevel()
    {
        var account = await AccountAsync();
        var logService = _host.Get<AllegroLogService>();
        // This writes three log rows for the account, one per level, each with a message naming
        // the level and the account.
        foreach (var level in new[] { AllegroLogLevel.Success, AllegroLogLevel.Warning, AllegroLogLevel.Error })
            await logService.LogAsync(account, AllegroLogType.Listing, level, $"{level} of {account.Name}");

        var grid = Json(await Controller<AllegroLogController>().LogList(new LogSearchModel
        {
            AccountId = account.Id, LogLevelId = (int)AllegroLogLevel.Warning, Length = 50
        }));

        // Filtering by Warning keeps exactly one of the three rows.
        var row = Assert.Single(grid.GetProperty("Data").EnumerateArray());
        Assert.Equal(($"Warning of {account.Name}", "Warning"), (row.GetProperty("Message").GetString(), row.GetProperty("LogLevel").GetString()));
    }

    [Fact]
    public async Task UploadNow_AnswersWithRunResult()
    {
        // The connected account has shipping rates, but the product's category is not mapped to an
        // Allegro category.
        var account = await _host.ConnectAccountAsync(a => a.ShippingRatesId = "sr-standard");
        var product = new Product
        {
            Name = "Mug", Sku = "MUG-" + account.Id, ProductType = ProductType.SimpleProduct, Published = true, VisibleIndividually = true,
            Price = 10, ManageInventoryMethod = ManageInventoryMethod.ManageStock, StockQuantity = 5
        };
        await _host.Get<IProductService>().InsertProductAsync(product);
        // Queuing creates a single listing for the product, which the next line fetches for its
        // id.
        await _host.Get<AllegroManager>().EnqueueProductsAsync(account.Id, [product.Id]);
        var listing = Assert.Single(await _host.Get<AllegroListingService>().GetListingsByProductAsync(product.Id, account.Id));

        // The run processes the one selected listing and fails it, so the controller answers with
        // success false and a summary of the four counters.
        var answer = Json(await Controller<AllegroListingController>().UploadNow([listing.Id]));
        // An empty selection is answered with a message and no counts.
        var nothing = Json(await Controller<AllegroListingController>().UploadNow([]));

        Assert.False(answer.GetProperty("success").GetBoolean());
        Assert.Equal("Processed: 1, succeeded: 0, failed: 1, skipped: 0.", answer.GetProperty("message").GetString());
        Assert.Equal((false, "Nothing is selected."), (nothing.GetProperty("success").GetBoolean(), nothing.GetProperty("message").GetString()));
    }
}
