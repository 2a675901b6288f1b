/*
 * Drives the marketplace jobs through AllegroManager against the replacement API: listing upload,
 * price and stock sync, order import, tracking upload, data cleanup, and handling of the host's
 * events. Each test then checks both the shop database and what the replacement stores. The
 * helpers build up the chain a test needs: AccountAsync connects an account, ProductAsync inserts
 * a fully described product, UploadAsync queues and uploads it, BuyAsync places a buyer's order on
 * the replacement, and ImportedOrderAsync joins these with an import run. The fixture and its
 * database are shared, so each test uses fresh SKU prefixes, GTINs, names and emails. Settings
 * saved through SettingsAsync stay in place for later tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using LinqToDB.Async;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Allegro.Tests;

/// <summary>
/// The marketplace jobs through the manager against the Allegro replacement, and the rules they rest on
/// </summary>
public class JobTests : IClassFixture<TestHost>
{
    /// <summary>
    /// A product with CatalogueGtin is linked to an existing catalogue card in the EAN-only test,
    /// while NewGtin gives one that no card matches.
    /// </summary>
    private const string CatalogueGtin = "5907777000014", Mug350 = "Kubek ceramiczny Demo 350 ml";

    protected readonly TestHost _host;

    public JobTests(TestHost host)
    {
        _host = host;
    }

    #region Utilities

    /// <summary>
    /// Eight hex characters of a new Guid keep names, SKUs and emails unique in the shared
    /// database.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The result is 13 digits: "590" followed by a random number from 1,000,000,000 up to, but not
    /// including, 9,999,999,999.
    /// </summary>
    private static string NewGtin() => "590" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);

    /// <summary>
    /// Each access resolves the manager from the host again.
    /// </summary>
    private AllegroManager Manager => _host.Get<AllegroManager>();

    private AllegroOrderService Orders => _host.Get<AllegroOrderService>();

    /// <summary>
    /// Order lines are read straight from the repository, without going through the order services.
    /// </summary>
    private Task<List<OrderItem>> ItemsAsync(int orderId) => _host.Get<IRepository<OrderItem>>().Table.Where(i => i.OrderId == orderId).ToListAsync();

    //a connected account that sees only the orders placed from now on
    private Task<AllegroAccount> AccountAsync(Action<AllegroAccount> configure = null) => _host.ConnectAccountAsync(account =>
    {
        // An account needs shipping rates for an offer to be accepted, as ClientTests shows with
        // the MissingShippingRates error.
        account.ShippingRatesId = "sr-standard";
        // A per-test SKU prefix keeps listing SKUs, and the offers' external ids, from clashing
        // with other tests.
        account.SkuPrefix = NewId() + "-";
        account.ActivateOffers = true;
        // The import asks for forms updated since LastOrdersSyncUtc less OrdersOverlap. Setting it
        // to now plus the overlap makes that start equal to now, so orders placed by earlier tests
        // fall outside the window.
        account.LastOrdersSyncUtc = DateTime.UtcNow + AllegroDefaults.OrdersOverlap;
        // The test's own changes run last, so they can override any of the defaults above.
        configure?.Invoke(account);
    });

    /// <summary>
    /// The settings are loaded, changed and saved back in the shared store, so the change stays in
    /// place for every later test that does not set the value itself.
    /// </summary>
    private async Task SettingsAsync(Action<AllegroMarketplaceSettings> change)
    {
        var settingService = _host.Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<AllegroMarketplaceSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
    }

    //a shop product with a brand ("Demo"), a picture and a category, mapped to "Kuchnia" (10) for the account given
    private async Task<Product> ProductAsync(string name, string gtin = CatalogueGtin, int stock = 10, AllegroAccount mapFor = null)
    {
        // A single scope serves all the inserts below.
        var scope = _host.Scope();
        async Task<T> AddAsync<T>(T entity) where T : Nop.Core.BaseEntity
        {
            await scope.GetRequiredService<IRepository<T>>().InsertAsync(entity);
            return entity;
        }
        // The product has a price of 100 and, by default, a stock of 10. The later tests add the
        // shop's 23% tax and any markup to this price.
        var product = await AddAsync(new Product
        {
            Name = name, Sku = "SKU" + NewId(), ManufacturerPartNumber = "MPN" + NewId(), Gtin = gtin, ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true, Published = true, Price = 100, ManageInventoryMethod = ManageInventoryMethod.ManageStock, StockQuantity = stock
        });
        var manufacturer = await AddAsync(new Manufacturer { Name = "Demo", Published = true });
        await AddAsync(new ProductManufacturer { ProductId = product.Id, ManufacturerId = manufacturer.Id });
        // The picture row holds only a MIME type and a file name.
        await AddAsync(new ProductPicture { ProductId = product.Id, PictureId = (await AddAsync(new Picture { MimeType = "image/jpeg", SeoFilename = "product" })).Id });
        // Each call gets its own category, so a category map saved for one account's product
        // leaves other products unmapped.
        var category = await AddAsync(new Category { Name = "Kubki " + NewId(), Published = true });
        await AddAsync(new ProductCategory { ProductId = product.Id, CategoryId = category.Id });
        if (mapFor != null)
            await scope.GetRequiredService<AllegroListingService>().SaveCategoryMapAsync(mapFor.Id, category.Id, "10", "Kuchnia");

        return product;
    }

    //queues the product as the product panel does and runs the upload task
    private async Task<AllegroListing> UploadAsync(AllegroAccount account, Product product)
    {
        // The product is queued as the product panel does it, then the upload run processes the
        // queue.
        await Manager.EnqueueProductsAsync(account.Id, [product.Id]);
        // The run's Errors must be empty even when the listing itself is rejected, as the retry
        // test shows, so this list holds failures of the run as a whole rather than of single
        // listings.
        Assert.Empty((await Manager.UploadListingsAsync(account.Id, true)).Errors);

        return await ListingAsync(account, product);
    }

    /// <summary>
    /// Exactly one listing must exist for the product and account.
    /// </summary>
    private async Task<AllegroListing> ListingAsync(AllegroAccount account, Product product) =>
        Assert.Single(await _host.Get<AllegroListingService>().GetListingsByProductAsync(product.Id, account.Id));

    //a buyer's order on the replacement (waits while a new offer is published): the checkout form id
    private static async Task<string> BuyAsync(string offerId, int quantity = 1, string email = null)
    {
        using var client = new HttpClient();
        // The loop ends only by returning a form id or by failing the assertion below.
        for (var attempt = 0; ; attempt++)
        {
            using var response = await client.PostAsJsonAsync(Servers.ApiUrl + "/test/buy", new
            {
                offerId, quantity, deliveryMethodId = "dm-dpd-courier", deliveryCost = 15,
                buyer = new
                {
                    email = email ?? $"buyer-{NewId()}@example.test", login = "buyer-" + NewId(), firstName = "Jan", lastName = "Nowak", phoneNumber = "500600700",
                    address = new { street = "Długa 1", city = "Kraków", postCode = "31-001", countryCode = "PL" }
                }
            });
            var body = await response.Content.ReadAsStringAsync();
            // A 201 Created answer carries the new checkout form's id.
            if (response.StatusCode == HttpStatusCode.Created)
                return JsonNode.Parse(body)!["id"]!.GetValue<string>();
            // Any other answer must be the replacement's OfferNotActive and must come within 20
            // attempts; that is about 5 seconds at 250 ms apart. Any other error fails the test
            // with the response body as its message.
            Assert.True(attempt < 20 && body.Contains("OfferNotActive"), body);
            await Task.Delay(250);
        }
    }

    private async Task<JsonNode> ApiGetAsync(AllegroAccount account, string path)
    {
        // The access token is taken from the plugin's own client, so the request is authorised the
        // same way the jobs are. Its error is ignored.
        var (token, _) = await _host.Get<AllegroHttpClient>().GetAccessTokenAsync(account);
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, Servers.ApiUrl + path);
        request.Headers.Authorization = new("Bearer", token);
        // Requests are sent with the Allegro public API's v1 media type.
        request.Headers.Accept.ParseAdd("application/vnd.allegro.public.v1+json");
        using var response = await client.SendAsync(request);

        // The body is parsed whatever the status code is.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    //an offer bought on the replacement and imported: the import record
    private async Task<AllegroOrder> ImportedOrderAsync(AllegroAccount account, Product product, int quantity = 1, string email = null)
    {
        // This uploads the product, buys its offer and imports the orders. The import run must
        // report no errors.
        var formId = await BuyAsync((await UploadAsync(account, product)).OfferId, quantity, email);
        Assert.Empty((await Manager.ImportOrdersAsync(account.Id, true)).Errors);

        return await Orders.GetByCheckoutFormIdAsync(formId);
    }

    /// <summary>
    /// The value is accepted within one minute either side of the expected time. A null value
    /// becomes DateTime.MinValue, which fails.
    /// </summary>
    private static void AssertAround(DateTime expected, DateTime? actual) => Assert.InRange(actual ?? default, expected.AddMinutes(-1), expected.AddMinutes(1));

    #endregion

    #region Upload listings

    [Fact]
    public async Task UploadListings_CreatesOfferWithMarkupAndQuantity()
    {
        // EanOrCreateProduct lets a product whose random GTIN matches no catalogue card still be
        // offered.
        await SettingsAsync(settings => settings.ProductMatchMode = ProductMatchMode.EanOrCreateProduct);
        // The account adds a 10% markup and holds back 3 units of stock.
        var account = await AccountAsync(a => { a.PriceMarkupPercent = 10; a.QuantityReserve = 3; });
        // Mapping the product's category for this account gives the offer Allegro category "10".
        var product = await ProductAsync("Kubek ceramiczny testowy niebieski", NewGtin(), stock: 10, mapFor: account);

        var listing = await UploadAsync(account, product);
        var offer = await ApiGetAsync(account, "/sale/product-offers/" + listing.OfferId);

        //the new card is published asynchronously
        Assert.Contains((listing.Status, listing.PublicationStatus), new[] { (AllegroListingStatus.Submitted, "INACTIVE"), (AllegroListingStatus.Active, "ACTIVE") });
        // The offer's SKU and category come from the listing. The price is worked out as 100 ×
        // 1.10 = 110, then 110 × 1.23 = 135.30, sent as text with two decimals. The stock is 10 −
        // 3 = 7.
        Assert.Equal(("10", null), (listing.AllegroCategoryId, listing.LastError));
        //100 + 10% markup, with the shop's 23% tax; stock 10 less the reserve of 3
        Assert.Equal(("135.30", 7, listing.Sku, "10"), (offer["sellingMode"]!["price"]!["amount"]!.GetValue<string>(),
            offer["stock"]!["available"]!.GetValue<int>(), offer["external"]!["id"]!.GetValue<string>(), offer["category"]!["id"]!.GetValue<string>()));
        // The offer is tied to a product card even though the product's GTIN was new to the
        // catalogue.
        Assert.NotNull(offer["productSet"]![0]!["product"]!["id"]);

        //the status check follows the finished operation's 303 (the host's client does not redirect) to the offer
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        // Refreshing the one listing must succeed once the replacement has finished publishing it.
        Assert.Equal(1, (await Manager.RefreshListingsNowAsync([listing.Id])).Succeeded);
        listing = await ListingAsync(account, product);
        // Once the operation has finished, the listing is active and no longer holds an operation
        // id.
        Assert.Equal((AllegroListingStatus.Active, "ACTIVE", null), (listing.Status, listing.PublicationStatus, listing.OperationId));
        //the product panel links the offer's page on the marketplace
        Assert.Equal("https://allegro.pl/oferta/" + listing.OfferId, (await _host.Get<AllegroModelFactory>().PrepareListingModelAsync(listing, product, account)).OfferUrl);
    }

    [Fact]
    public async Task MatchingCategories_AreFoundBelowTheTopLevel()
    {
        // The search phrase is lower case, while the category is named "Kuchnia".
        var (categories, error) = await Manager.GetMatchingCategoriesAsync(await AccountAsync(), "kuchnia");

        // The single match is named by its full path from the top level and has id "10".
        Assert.Equal(("10", "Dom i Ogród / Kuchnia", null), (Assert.Single(categories).Id, categories[0].Name, error));
    }

    [Fact]
    public async Task UploadListings_AutomaticMode_QueuesPublishedSimpleProductsWithoutListing()
    {
        // In automatic mode the upload run queues products by itself, without
        // EnqueueProductsAsync.
        var account = await AccountAsync(a => a.ListingMode = ListingMode.Automatic);
        // This product is uploaded first, so it already has a listing when the automatic run
        // starts.
        var listed = await ProductAsync(Mug350);
        var listing = await UploadAsync(account, listed);
        var product = await ProductAsync(Mug350);
        var unpublished = await ProductAsync(Mug350);
        unpublished.Published = false;
        await _host.Get<IRepository<Product>>().UpdateAsync(unpublished);

        // No product is queued by hand before this run.
        await Manager.UploadListingsAsync(account.Id, true);

        // The product that was already listed keeps its listing and gets no second one.
        Assert.Equal(listing.Id, (await ListingAsync(account, listed)).Id);
        var queued = await ListingAsync(account, product);
        // The product that had no listing was queued by the run and published.
        Assert.Equal((AllegroListingStatus.Active, "ACTIVE"), (queued.Status, queued.PublicationStatus));
        // The unpublished product is not queued.
        Assert.Empty(await _host.Get<AllegroListingService>().GetListingsByProductAsync(unpublished.Id, account.Id));
    }

    [Fact]
    public async Task UploadListings_RejectedProduct_RetriedOnDelaysThenAbandoned()
    {
        // With MaxAttempts at 3, the third failed attempt ends the retries.
        await SettingsAsync(settings => settings.MaxAttempts = 3);
        var account = await AccountAsync();
        // The short name "Mug" gives a title that the replacement rejects.
        var product = await ProductAsync("Mug");
        var repository = _host.Get<IRepository<AllegroListing>>();

        var listing = await UploadAsync(account, product);
        Assert.Equal((AllegroListingStatus.Error, 1), (listing.Status, listing.Attempts));
        Assert.Contains("The generated title does not contain enough useful information", listing.LastError);
        // The first failure schedules the next attempt after the first retry delay.
        AssertAround(DateTime.UtcNow + AllegroDefaults.RetryDelays[0], listing.NextAttemptOnUtc);

        //not retried before its time
        await Manager.UploadListingsAsync(account.Id, true);
        // The run before the due time leaves the attempt count at 1.
        Assert.Equal(1, (await ListingAsync(account, product)).Attempts);

        // Moving the due time into the past makes the listing due without waiting out the real
        // delay.
        listing.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await repository.UpdateAsync(listing);
        await Manager.UploadListingsAsync(account.Id, true);
        listing = await ListingAsync(account, product);
        Assert.Equal((AllegroListingStatus.Error, 2), (listing.Status, listing.Attempts));
        // The second failure uses the second retry delay.
        AssertAround(DateTime.UtcNow + AllegroDefaults.RetryDelays[1], listing.NextAttemptOnUtc);

        listing.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await repository.UpdateAsync(listing);
        await Manager.UploadListingsAsync(account.Id, true);
        listing = await ListingAsync(account, product);
        // The third failure reaches MaxAttempts, so the listing is abandoned and nothing more is
        // scheduled.
        Assert.Equal((AllegroListingStatus.Abandoned, 3, null), (listing.Status, listing.Attempts, listing.NextAttemptOnUtc));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UploadListings_LinksCatalogueCardByEan_OrWaitsForIt(bool inCatalogue)
    {
        // EanOnly offers a product only when its EAN links it to a catalogue card.
        await SettingsAsync(settings => settings.ProductMatchMode = ProductMatchMode.EanOnly);
        var account = await AccountAsync();
        var product = await ProductAsync(Mug350, inCatalogue ? CatalogueGtin : NewGtin());

        var listing = await UploadAsync(account, product);

        // A known EAN links the listing to the replacement's card and takes its category "10",
        // even though the product's category is not mapped.
        if (inCatalogue)
            Assert.Equal((AllegroListingStatus.Active, "ACTIVE", "c0a80001-0000-4000-8000-000000000003", true, "10"),
                (listing.Status, listing.PublicationStatus, listing.CatalogProductId, listing.LinkedByGtin, listing.AllegroCategoryId));
        else
        {
            // An unknown EAN creates no offer, and the listing is skipped until a card matches.
            Assert.Equal((AllegroListingStatus.Skipped, null), (listing.Status, listing.OfferId));
            Assert.EndsWith("Waiting for the product to be matched to an Allegro catalog card by EAN.", listing.LastError);
        }
    }

    #endregion

    #region Price and quantity

    [Fact]
    public async Task SyncPriceQuantity_SendsChangedPriceAndStockOnly()
    {
        // This account sends prices and stock and caps the quantity offered at 20. It has no
        // markup.
        var account = await AccountAsync(a => { a.UploadPrices = true; a.UploadQuantities = true; a.MaxQuantity = 20; });
        var product = await ProductAsync(Mug350, stock: 10);
        var listing = await UploadAsync(account, product);

        // Nothing has changed since the upload, so the sync processes no listing.
        Assert.Equal(0, (await Manager.SyncPriceQuantityAsync(account.Id, true)).Processed);

        product.Price = 200;
        product.StockQuantity = 50;
        await _host.Get<IProductService>().UpdateProductAsync(product);
        // The sync picks up the changed price and stock.
        var changed = await Manager.SyncPriceQuantityAsync(account.Id, true);
        var offer = await ApiGetAsync(account, "/sale/product-offers/" + listing.OfferId);

        // The price goes from 200 to 200 × 1.23 = 246.00. The stock is min(50, 20) = 20.
        Assert.Equal((1, 1), (changed.Processed, changed.Succeeded));
        //200 with the 23% tax; stock 50 limited to 20
        Assert.Equal(("246.00", 20), (offer["sellingMode"]!["price"]!["amount"]!.GetValue<string>(), offer["stock"]!["available"]!.GetValue<int>()));
        // The changes were sent once, so the next run finds nothing to send.
        Assert.Equal(0, (await Manager.SyncPriceQuantityAsync(account.Id, true)).Processed);
    }

    #endregion

    #region Orders

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ImportOrders_CreatesShopOrderOnce(bool oneCustomer)
    {
        var virtualEmail = $"allegro-{NewId()}@shop.test";
        var buyerEmail = $"buyer-{NewId()}@example.test";
        // With UseOneCustomerForAllOrders every order goes to one customer with the virtual email.
        // Otherwise the buyer's email becomes the customer.
        var account = await AccountAsync(a => { a.ImportOrders = true; a.UseOneCustomerForAllOrders = oneCustomer; a.VirtualCustomerEmail = virtualEmail; });
        var product = await ProductAsync(Mug350);

        // The buyer orders 2 units with a known email.
        var record = await ImportedOrderAsync(account, product, 2, buyerEmail);

        var scope = _host.Scope();
        var order = await scope.GetRequiredService<IOrderService>().GetOrderByIdAsync(record.OrderId);
        var customer = await scope.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(order.CustomerId);
        var billing = await scope.GetRequiredService<IAddressService>().GetAddressByIdAsync(order.BillingAddressId);
        // The order must have a shipping address, because the buyer chose a courier.
        var shipping = await scope.GetRequiredService<IAddressService>().GetAddressByIdAsync(order.ShippingAddressId!.Value);
        var item = Assert.Single(await ItemsAsync(order.Id));
        // The import keeps its own record of each line item next to the shop's order item.
        var allegroItem = Assert.Single(await scope.GetRequiredService<AllegroOrderService>().GetItemsAsync(record.Id));

        Assert.Equal((AllegroOrderImportStatus.Imported, AllegroTrackingStatus.Pending), (record.ImportStatus, record.TrackingStatus));
        Assert.Equal(oneCustomer ? virtualEmail : buyerEmail, customer.Email);
        Assert.Equal(("Jan", "Nowak", "Kraków", "31-001"), (billing.FirstName, billing.LastName, billing.City, billing.ZipPostalCode));
        Assert.Equal(("Jan", "Kraków", "Długa 1"), (shipping.FirstName, shipping.City, shipping.Address1));
        //2 x 123.00 (100 with 23% tax) + 15.00 delivery, in PLN, the store currency
        Assert.Equal((261.00m, 15.00m, "PLN", AllegroDefaults.PaymentMethodSystemName, "Allegro Kurier DPD", Nop.Core.Domain.Payments.PaymentStatus.Paid),
            (order.OrderTotal, order.OrderShippingInclTax, order.CustomerCurrencyCode, order.PaymentMethodSystemName, order.ShippingMethod, order.PaymentStatus));
        // The unit price is 100 × 1.23 = 123.00 including tax. Two of them plus the 15.00 delivery
        // make the 261.00 order total.
        Assert.Equal((product.Id, 2, 123.00m), (item.ProductId, item.Quantity, item.UnitPriceInclTax));
        // The Allegro line item points to the shop order item and carries the listing's SKU.
        Assert.Equal((item.Id, (await ListingAsync(account, product)).Sku, 2), (allegroItem.OrderItemId, allegroItem.Sku, allegroItem.QuantityOrdered));

        //importing again changes nothing
        var orders = await _host.Get<IRepository<Order>>().Table.CountAsync();
        //a window that holds this order alone
        account.LastOrdersSyncUtc = record.AllegroUpdatedAtUtc!.Value + AllegroDefaults.OrdersOverlap - TimeSpan.FromSeconds(1);
        // The import subtracts the overlap, so this request starts one second before this form's
        // update time.
        await _host.Get<AllegroAccountService>().UpdateAccountAsync(account);
        // The form is processed again without failing.
        Assert.Equal((1, 0), ((await Manager.ImportOrdersAsync(account.Id, true)) is var again ? (again.Processed, again.Failed) : default));
        // The total number of orders is unchanged, so the second import created no shop order.
        Assert.Equal(orders, await _host.Get<IRepository<Order>>().Table.CountAsync());
        // No second line item record was added to the import record.
        Assert.Single(await Orders.GetItemsAsync(record.Id));
    }

    [Theory]
    [InlineData(UnknownProductBehaviour.SkipOrder)]
    [InlineData(UnknownProductBehaviour.CreateUnpublishedProduct)]
    public async Task ImportOrders_UnknownProduct_HandledAsAccountSays(UnknownProductBehaviour behaviour)
    {
        var account = await AccountAsync(a => { a.ImportOrders = true; a.UnknownProductBehaviour = behaviour; });
        var product = await ProductAsync(Mug350);
        var listing = await UploadAsync(account, product);
        // The product is deleted after its offer exists, so the bought line item matches no shop
        // product.
        product.Deleted = true;
        await _host.Get<IProductService>().UpdateProductAsync(product);

        var formId = await BuyAsync(listing.OfferId);
        await Manager.ImportOrdersAsync(account.Id, true);
        var record = await Orders.GetByCheckoutFormIdAsync(formId);

        if (behaviour == UnknownProductBehaviour.SkipOrder)
        {
            // A skipped form creates no shop order and leaves OrderId at 0.
            Assert.Equal((AllegroOrderImportStatus.Skipped, 0), (record.ImportStatus, record.OrderId));
            // The error names the offer that could not be matched.
            Assert.Contains(listing.OfferId, record.LastError);
        }
        else
        {
            var item = Assert.Single(await ItemsAsync(record.OrderId));
            var created = await _host.Get<IProductService>().GetProductByIdAsync(item.ProductId);
            // The created product takes the listing's SKU and the offer's name, and it stays
            // unpublished.
            Assert.Equal((AllegroOrderImportStatus.Imported, listing.Sku, false, product.Name), (record.ImportStatus, created.Sku, created.Published, created.Name));
        }
    }

    [Theory]
    [InlineData(ProductKey.Sku)]
    [InlineData(ProductKey.Id)]
    [InlineData(ProductKey.Gtin)]
    [InlineData(ProductKey.ManufacturerPartNumber)]
    public async Task ImportOrders_MatchesExternalIdByProductKeyAfterPrefix(ProductKey key)
    {
        await SettingsAsync(settings => settings.ProductMatchMode = ProductMatchMode.EanOrCreateProduct);
        var account = await AccountAsync(a => { a.ImportOrders = true; a.ProductKey = key; a.UnknownProductBehaviour = UnknownProductBehaviour.SkipOrder; });
        // For the GTIN key the product gets a fresh GTIN, because many products in the shared
        // database carry CatalogueGtin. The other keys are unique per product by construction.
        var product = await ProductAsync(Mug350, key == ProductKey.Gtin ? NewGtin() : CatalogueGtin, mapFor: account);
        var listing = await UploadAsync(account, product);
        // The listing's SKU, which becomes the offer's external id, starts with the account's
        // prefix, and the import must strip that prefix before matching.
        Assert.StartsWith(account.SkuPrefix, listing.Sku);
        //without its listing the line item is matched by its external id alone
        await _host.Get<AllegroListingService>().DeleteListingAsync(listing);

        var formId = await BuyAsync(listing.OfferId);
        await Manager.ImportOrdersAsync(account.Id, true);
        var record = await Orders.GetByCheckoutFormIdAsync(formId);

        Assert.Equal(AllegroOrderImportStatus.Imported, record.ImportStatus);
        // The order's one line is the uploaded product, found by the chosen key alone.
        Assert.Equal(product.Id, Assert.Single(await ItemsAsync(record.OrderId)).ProductId);
    }

    [Theory]
    [InlineData(1, 3)]
    [InlineData(200, 80)]
    public async Task ImportOrders_AsksForOrdersChangedSinceLastRunLessOverlap_NeverOlderThanMaxAge(int lastRunDaysAgo, int expectedDaysAgo)
    {
        var account = await AccountAsync(a => { a.ImportOrders = true; a.UnknownProductBehaviour = UnknownProductBehaviour.SkipOrder; });
        // The last sync is moved into the past by the number of days in the test row.
        account.LastOrdersSyncUtc = DateTime.UtcNow.AddDays(-lastRunDaysAgo);
        await _host.Get<AllegroAccountService>().UpdateAccountAsync(account);
        // The recorded requests are cleared, so the lookup below finds this run's request.
        _host.Requests.Clear();

        await Manager.ImportOrdersAsync(account.Id, true);

        //the overlap is 2 days, the maximum age 80 days
        var request = _host.Requests.First(uri => uri.AbsolutePath == "/order/checkout-forms");
        // The query's updatedAt.gte value is parsed and converted to UTC for the comparison.
        var since = DateTime.Parse(QueryHelpers.ParseQuery(request.Query)["updatedAt.gte"], null, System.Globalization.DateTimeStyles.AdjustToUniversal);
        // A run 1 day ago less the 2-day overlap asks from 3 days ago. A run 200 days ago would
        // ask from 202 days ago, which the 80-day limit cuts back.
        AssertAround(DateTime.UtcNow.AddDays(-expectedDaysAgo), since);
        // The run moves the account's last sync time to now.
        AssertAround(DateTime.UtcNow, (await _host.Get<AllegroAccountService>().GetAccountByIdAsync(account.Id)).LastOrdersSyncUtc);
    }

    [Theory]
    [InlineData("BOUGHT", null)]
    [InlineData("FILLED_IN", null)]
    [InlineData("CANCELLED", AllegroOrderImportStatus.Skipped)]
    public async Task ImportCheckoutForm_SkipsUnfinishedAndCancelledForms(string status, AllegroOrderImportStatus? expected)
    {
        var account = new AllegroAccount { Name = "Forms", Active = true, StoreId = _host.StoreId };
        await _host.Get<AllegroAccountService>().InsertAccountAsync(account);
        // The form has no line items, so only its status decides the outcome.
        var form = new CheckoutForm { Id = Guid.NewGuid().ToString(), Status = status, LineItems = [] };
        var result = new AllegroRunResult();

        //the step the import runs on each form the replacement lists (it lists READY_FOR_PROCESSING forms only)
        var import = typeof(AllegroManager).GetMethod("ImportCheckoutFormAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The private step is called by reflection with the account, the form and the run result.
        // Its other arguments are passed as null.
        await (Task<bool>)import.Invoke(Manager, [account, form, null, result, null])!;

        var record = await Orders.GetByCheckoutFormIdAsync(form.Id);
        Assert.Equal(expected, record?.ImportStatus);
        // BOUGHT and FILLED_IN forms leave no record and are not counted. A CANCELLED form is
        // recorded as skipped, counts as processed, and creates no shop order.
        Assert.Equal((expected is null ? 0 : 1, 0), (result.Processed, record?.OrderId ?? 0));
    }

    [Fact]
    public async Task Cleanup_RemovesPersonalDataAndLogRowsPastRetention()
    {
        // Personal data is kept for 90 days and log rows for 30.
        await SettingsAsync(settings => { settings.PiiRetentionDays = 90; settings.LogRetentionDays = 30; });
        var scope = _host.Scope();
        var records = new List<(AllegroOrder Record, Address Address)>();
        // One order is past the 90-day personal data limit and one is well inside it.
        foreach (var daysAgo in new[] { 100, 1 })
        {
            var address = new Address { FirstName = "Jan", LastName = "Nowak", Email = "jan@example.test", Address1 = "Długa 1", City = "Kraków", PhoneNumber = "500600700", CreatedOnUtc = DateTime.UtcNow };
            await scope.GetRequiredService<IAddressService>().InsertAddressAsync(address);
            var order = new Order { OrderGuid = Guid.NewGuid(), StoreId = _host.StoreId, BillingAddressId = address.Id, CreatedOnUtc = DateTime.UtcNow.AddDays(-daysAgo) };
            await scope.GetRequiredService<IOrderService>().InsertOrderAsync(order);
            // The import record's purchase date is set to the same age as the order.
            var record = new AllegroOrder { StoreId = _host.StoreId, CheckoutFormId = Guid.NewGuid().ToString(), OrderId = order.Id, ImportStatus = AllegroOrderImportStatus.Imported, BoughtAtUtc = DateTime.UtcNow.AddDays(-daysAgo) };
            await scope.GetRequiredService<IRepository<AllegroOrder>>().InsertAsync(record);
            records.Add((record, address));
        }
        var logs = scope.GetRequiredService<IRepository<AllegroLog>>();
        var marker = NewId();
        // The two log rows sit one day either side of the 30-day limit. The marker picks them out
        // from other tests' rows.
        foreach (var daysAgo in new[] { 31, 29 })
            await logs.InsertAsync(new AllegroLog { LogLevel = AllegroLogLevel.Success, Message = $"{marker} {daysAgo}", CreatedOnUtc = DateTime.UtcNow.AddDays(-daysAgo) });

        await Manager.DeletePersonalDataAsync();
        await Manager.DeleteOldLogRecordsAsync();

        // A new scope reads the rows back from the database.
        var check = _host.Scope();
        var addresses = new List<(string, string)>();
        foreach (var (record, address) in records)
        {
            var stored = await check.GetRequiredService<IAddressService>().GetAddressByIdAsync(address.Id);
            addresses.Add((stored.FirstName, stored.Email));
        }
        // The old order's address has its first name replaced by PiiRemovedText and its email
        // removed. The recent one is untouched.
        Assert.Equal([(AllegroDefaults.PiiRemovedText, null), ("Jan", "jan@example.test")], addresses);
        // The old order's record is stamped with the time its personal data was removed.
        Assert.NotNull((await check.GetRequiredService<AllegroOrderService>().GetByCheckoutFormIdAsync(records[0].Record.CheckoutFormId)).PiiDeletedOnUtc);
        // Only the 29-day-old row of this test remains.
        Assert.Equal([$"{marker} 29"], await check.GetRequiredService<IRepository<AllegroLog>>().Table.Where(log => log.Message.StartsWith(marker)).Select(log => log.Message).ToListAsync());
    }

    #endregion

    #region Tracking

    private async Task<Shipment> ShipAsync(AllegroOrder record, bool publish)
    {
        var scope = _host.Scope();
        // The shipment has a unique tracking number and covers every line of the order in full.
        var shipment = new Shipment { OrderId = record.OrderId, TrackingNumber = "TRK" + NewId(), ShippedDateUtc = DateTime.UtcNow, CreatedOnUtc = DateTime.UtcNow };
        await scope.GetRequiredService<IRepository<Shipment>>().InsertAsync(shipment);
        foreach (var item in await ItemsAsync(record.OrderId))
            await scope.GetRequiredService<IRepository<ShipmentItem>>().InsertAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = item.Quantity });
        // Publishing the event lets the plugin react to the shipment. Without it the record keeps
        // the status it had.
        if (publish)
            await scope.GetRequiredService<IEventPublisher>().PublishAsync(new ShipmentSentEvent(shipment));

        return shipment;
    }

    private Task<AllegroOrder> RecordAsync(AllegroOrder record) => Orders.GetByCheckoutFormIdAsync(record.CheckoutFormId);

    [Fact]
    public async Task SendTracking_ShipmentSentInShop_AddedOnAllegroAndFulfillmentSent()
    {
        // DefaultCarrierId is the carrier sent with the tracking number.
        var account = await AccountAsync(a => { a.ImportOrders = true; a.UploadTracking = true; a.DefaultCarrierId = "DPD"; });
        var record = await ImportedOrderAsync(account, await ProductAsync(Mug350));

        // A run before any shipment exists marks the order as waiting.
        await Manager.SendTrackingAsync(account.Id, true);
        Assert.Equal(AllegroTrackingStatus.WaitingForShipment, (await RecordAsync(record)).TrackingStatus);

        // The shipment event puts the order back to Pending.
        var shipment = await ShipAsync(record, true);
        Assert.Equal(AllegroTrackingStatus.Pending, (await RecordAsync(record)).TrackingStatus);
        var result = await Manager.SendTrackingAsync(account.Id, true);

        // The tracking number sent must appear as the waybill of a shipment stored by the
        // replacement.
        var sent = Assert.Single(((await ApiGetAsync(account, $"/order/checkout-forms/{record.CheckoutFormId}/shipments"))!["shipments"] as JsonArray)!);
        var form = await ApiGetAsync(account, "/order/checkout-forms/" + record.CheckoutFormId);
        Assert.Equal((1, shipment.TrackingNumber, "DPD"), (result.Succeeded, sent!["waybill"]!.GetValue<string>(), sent["carrierId"]!.GetValue<string>()));
        // Sending the tracking also sets the form's fulfillment status to SENT on the replacement.
        Assert.Equal("SENT", form!["fulfillment"]!["status"]!.GetValue<string>());
        Assert.Equal(AllegroTrackingStatus.Sent, (await RecordAsync(record)).TrackingStatus);
    }

    [Fact]
    public async Task SendTracking_Rejected_RetriedOnDelaysThenAbandoned()
    {
        // With MaxAttempts at 2, the second failed attempt ends the retries.
        await SettingsAsync(settings => settings.MaxAttempts = 2);
        var account = await AccountAsync(a => { a.ImportOrders = true; a.UploadTracking = true; });
        var record = await ImportedOrderAsync(account, await ProductAsync(Mug350));
        // No event is published, so the record stays Pending from the import and the first run
        // sends the shipment straight away.
        await ShipAsync(record, false);
        // The shipments endpoint answers 400 twice, once for each run below that reaches it.
        await TestHost.AddFaultAsync($"/order/checkout-forms/{record.CheckoutFormId}/shipments", 400, 2);

        Assert.Equal(1, (await Manager.SendTrackingAsync(account.Id, true)).Failed);
        record = await RecordAsync(record);
        Assert.Equal((AllegroTrackingStatus.Failed, 1), (record.TrackingStatus, record.TrackingAttempts));
        // The first failure schedules the next attempt after the first retry delay.
        AssertAround(DateTime.UtcNow + AllegroDefaults.RetryDelays[0], record.NextTrackingAttemptOnUtc);

        //not retried before its time
        Assert.Equal(0, (await Manager.SendTrackingAsync(account.Id, true)).Processed);

        // Moving the due time into the past makes the record due without waiting out the real
        // delay.
        record.NextTrackingAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await Orders.UpdateAsync(record);
        await Manager.SendTrackingAsync(account.Id, true);
        record = await RecordAsync(record);
        // The second failure reaches MaxAttempts, so tracking is abandoned and nothing more is
        // scheduled.
        Assert.Equal((AllegroTrackingStatus.Abandoned, 2, null), (record.TrackingStatus, record.TrackingAttempts, record.NextTrackingAttemptOnUtc));
    }

    #endregion

    #region Host events

    [Fact]
    public async Task OrderCancelledInShop_AddsNoteAndLogRow()
    {
        var scope = _host.Scope();
        var order = new Order { OrderGuid = Guid.NewGuid(), StoreId = _host.StoreId, OrderStatus = OrderStatus.Processing, CustomOrderNumber = "C-" + NewId(), CreatedOnUtc = DateTime.UtcNow };
        await scope.GetRequiredService<IOrderService>().InsertOrderAsync(order);
        // An imported record that still waits for tracking is linked to the shop order.
        var record = new AllegroOrder
        {
            StoreId = _host.StoreId, CheckoutFormId = Guid.NewGuid().ToString(), OrderId = order.Id, AllegroStatus = "READY_FOR_PROCESSING",
            ImportStatus = AllegroOrderImportStatus.Imported, TrackingStatus = AllegroTrackingStatus.Pending
        };
        await scope.GetRequiredService<IRepository<AllegroOrder>>().InsertAsync(record);

        // The order is cancelled through the shop's order processing service.
        await _host.Get<IOrderProcessingService>().CancelOrderAsync(order, false);

        var notes = await _host.Get<IRepository<OrderNote>>().Table.Where(note => note.OrderId == order.Id).Select(note => note.Note).ToListAsync();
        var log = await _host.Get<IRepository<AllegroLog>>().Table.SingleAsync(entry => entry.OrderId == order.Id);
        Assert.Contains(notes, note => note.Contains(record.CheckoutFormId));
        // The log row is an order import entry that holds the checkout form id in its Sku column.
        Assert.Equal((AllegroLogType.OrderImport, record.CheckoutFormId), (log.LogType, log.Sku));
        Assert.Contains(order.CustomOrderNumber, log.Message);
        // A cancelled order no longer needs tracking.
        Assert.Equal(AllegroTrackingStatus.NotRequired, (await RecordAsync(record)).TrackingStatus);
    }

    [Fact]
    public async Task ProductDeletedWithLiveOffers_LogsThem()
    {
        var account = new AllegroAccount { Name = "Deleted products", Active = true, StoreId = _host.StoreId };
        await _host.Get<AllegroAccountService>().InsertAccountAsync(account);
        var product = await ProductAsync("Kubek do usunięcia");
        var listings = _host.Get<AllegroListingService>();
        // The product has three listings with offers: one active, one ended and one removed.
        foreach (var (status, combination) in new[] { (AllegroListingStatus.Active, 0), (AllegroListingStatus.Ended, 1), (AllegroListingStatus.Removed, 2) })
            await listings.InsertListingAsync(new AllegroListing { AccountId = account.Id, ProductId = product.Id, CombinationId = combination, Sku = $"DEL-{combination}", OfferId = "77" + combination, Status = status });

        product.Deleted = true;
        await _host.Get<IProductService>().UpdateProductAsync(product);
        // The deletion event is published by hand.
        await _host.Get<IEventPublisher>().PublishAsync(new EntityDeletedEvent<Product>(product));

        var log = await _host.Get<IRepository<AllegroLog>>().Table.SingleAsync(entry => entry.ProductId == product.Id);
        Assert.Equal((account.Id, AllegroLogType.Listing), (log.AccountId, log.LogType));
        // The message counts 2 offers, which fits the active and ended listings and leaves out the
        // removed one.
        Assert.Contains("2 offer(s)", log.Message);
    }

    #endregion
}
