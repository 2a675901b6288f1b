using System;
using System.Globalization;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Marketplace.Allegro;

/// <summary>
/// Allegro plugin constants: marketplace info, settings identifiers, dictionaries
/// and cache keys.
/// </summary>
public class AllegroDefaults
{
    #region General constants

    /// <summary>
    /// Plugin system name
    /// </summary>
    public static string SystemName => "Allegro";

    /// <summary>
    /// Locale resource prefix
    /// </summary>
    public static string ResourcePrefix => "Plugins.MelveVo.Marketplace.Allegro.";

    /// <summary>
    /// Configuration route name
    /// </summary>
    public static string ConfigurationRouteName => "Plugin.MelveVo.Marketplace.Allegro.Configure";

    /// <summary>
    /// Authorization callback route name
    /// </summary>
    public static string CallbackRouteName => "Plugin.MelveVo.Marketplace.Allegro.Callback";

    /// <summary>
    /// Authorization callback path
    /// </summary>
    public static string CallbackPath => "/Plugin/MelveVoAllegro/Integration/Callback";

    /// <summary>
    /// Import orders task (system name, model type, execution period in seconds)
    /// </summary>
    public static (string SystemName, string Type, int Seconds) ImportOrdersTask =>
        ("MelveVo" + SystemName + "ImportOrdersTask", "MelveVo.Plugin.Marketplace.Allegro.Services.ImportOrdersTask", 600);

    /// <summary>
    /// Send tracking numbers task
    /// </summary>
    public static (string SystemName, string Type, int Seconds) SendTrackingTask =>
        ("MelveVo" + SystemName + "SendTrackingTask", "MelveVo.Plugin.Marketplace.Allegro.Services.SendTrackingTask", 600);

    /// <summary>
    /// Listing upload task
    /// </summary>
    public static (string SystemName, string Type, int Seconds) UploadListingsTask =>
        ("MelveVo" + SystemName + "UploadListingsTask", "MelveVo.Plugin.Marketplace.Allegro.Services.UploadListingsTask", 1800);

    /// <summary>
    /// Price and quantity synchronization task
    /// </summary>
    public static (string SystemName, string Type, int Seconds) SyncPriceQuantityTask =>
        ("MelveVo" + SystemName + "SyncPriceQuantityTask", "MelveVo.Plugin.Marketplace.Allegro.Services.SyncPriceQuantityTask", 900);

    /// <summary>
    /// Payment method system name
    /// </summary>
    public static string PaymentMethodSystemName => SystemName;

    /// <summary>
    /// Shipping rate computation method system name
    /// </summary>
    public static string ShippingRateComputationMethodSystemName => SystemName;

    /// <summary>
    /// Allegro API address
    /// </summary>
    public static string ApiUrl => "https://api.allegro.pl";

    /// <summary>
    /// Allegro Sandbox API address
    /// </summary>
    public static string SandboxApiUrl => "https://api.allegro.pl.allegrosandbox.pl";

    /// <summary>
    /// Allegro authorization server address
    /// </summary>
    public static string AuthUrl => "https://allegro.pl";

    /// <summary>
    /// Allegro Sandbox authorization server address
    /// </summary>
    public static string SandboxAuthUrl => "https://allegro.pl.allegrosandbox.pl";

    /// <summary>
    /// Developer console address (app registration, production)
    /// </summary>
    public static string AppsConsoleUrl => "https://apps.developer.allegro.pl";

    /// <summary>
    /// Developer console address (app registration, Sandbox)
    /// </summary>
    public static string SandboxAppsConsoleUrl => "https://apps.developer.allegro.pl.allegrosandbox.pl";

    /// <summary>
    /// Allegro API media type
    /// </summary>
    public static string MediaType => "application/vnd.allegro.public.v1+json";

    /// <summary>
    /// User agent header value
    /// </summary>
    public static string UserAgent =>
        string.Format(CultureInfo.InvariantCulture, "{0} integration/{1}", SystemName, 1);

    /// <summary>
    /// Content locale sent in Allegro requests
    /// </summary>
    public static string AcceptLanguage => "pl-PL";

    /// <summary>
    /// Allegro API request correlation header name
    /// </summary>
    public static string TraceIdHeader => "Trace-Id";

    /// <summary>
    /// Request timeout
    /// </summary>
    public static int RequestTimeoutSeconds => 60;

    /// <summary>
    /// Number of attempts per request
    /// </summary>
    public static int MaxAttemptsPerRequest => 3;

    /// <summary>
    /// Maximum retry delay for one request
    /// </summary>
    public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(20);

    /// <summary>
    /// Access token renewal margin before expiration
    /// </summary>
    public static TimeSpan AccessTokenRenewalMargin => TimeSpan.FromSeconds(300);

    /// <summary>
    /// Maximum log text body length
    /// </summary>
    public static int MaxLoggedBodyLength => 100000;

    /// <summary>
    /// Orders page size
    /// </summary>
    public static int OrdersPageSize => 100;

    /// <summary>
    /// Safety limit for order pages number
    /// </summary>
    public static int MaxOrderPagesPerRun => 15;

    /// <summary>
    /// Maximum offset when paging checkout forms
    /// </summary>
    public static int MaxCheckoutFormOffset => 10000;

    /// <summary>
    /// Offers page size
    /// </summary>
    public static int OffersPageSize => 1000;

    /// <summary>
    /// Safety limit for offers list pages per offer link
    /// </summary>
    public static int MaxOfferPagesPerLink => 20;

    /// <summary>
    /// After-sales page size
    /// </summary>
    public static int AfterSalesPageSize => 60;

    /// <summary>
    /// Default marketplace for new products
    /// </summary>
    public static string DefaultMarketplace => "allegro-pl";

    /// <summary>
    /// Currency code
    /// </summary>
    public static string DefaultCurrencyCode => "PLN";

    /// <summary>
    /// Content language
    /// </summary>
    public static string DefaultLanguage => "pl-PL";

    /// <summary>
    /// Category tree cache time in minutes
    /// </summary>
    public static int CategoryCacheTime => 1440;

    /// <summary>
    /// Saleable product list cache time in minutes
    /// </summary>
    public static int AccountListsCacheTime => 60;

    /// <summary>
    /// Category tree cache key
    /// </summary>
    public static CacheKey CategoriesCacheKey => new("MelveVoAllegroCategories.{0}-{1}");

    /// <summary>
    /// Parameter tree cache key prefix
    /// </summary>
    public static CacheKey ParametersCacheKey => new("MelveVoAllegroParameters.{0}-{1}");

    /// <summary>
    /// Delivery services dictionary cache key
    /// </summary>
    public static CacheKey CarriersCacheKey => new("MelveVoAllegroCarriers.{0}");

    /// <summary>
    /// Saleable product lists cache key
    /// </summary>
    public static CacheKey AccountListsCacheKey => new("MelveVoAllegroAccountLists.{0}");

    /// <summary>
    /// Cache key prefix
    /// </summary>
    public static string CacheKeyPrefix => "MelveVoAllegro";

    /// <summary>
    /// Default order handling time on Allegro
    /// </summary>
    public static string DefaultHandlingTime => "PT24H";

    /// <summary>
    /// Default invoice type
    /// </summary>
    public static string DefaultInvoiceType => "NORMAL";

    /// <summary>
    /// Default seller location country code
    /// </summary>
    public static string DefaultLocationCountryCode => "PL";

    /// <summary>
    /// Available handling times on Allegro
    /// </summary>
    public static string[] HandlingTimes { get; } =
    [
        "PT24H", "PT48H", "PT72H", "PT96H", "PT120H", "PT168H",
        "PT240H", "PT360H", "PT480H", "PT720H", "PT1080H", "PT1440H"
    ];

    /// <summary>
    /// Polish provinces
    /// </summary>
    public static string[] Provinces { get; } =
    [
        "wielkopolskie", "kujawsko-pomorskie", "zachodniopomorskie", "warmińsko-mazurskie",
        "pomorskie", "lubuskie", "mazowieckie", "łódzkie", "świętokrzyskie", "małopolskie",
        "podkarpackie", "opolskie", "dolnośląskie", "śląskie", "lubelskie", "podlaskie"
    ];

    /// <summary>
    /// Available invoice types
    /// </summary>
    public static string[] InvoiceTypes { get; } =
    [
        "", "", "", ""
    ];

    #endregion

    #region Code lists

    /// <summary>
    /// Listing publication statuses
    /// </summary>
    public static string PublicationInactive => "INACTIVE";
    public static string PublicationActivating => "ACTIVATING";
    public static string PublicationActive => "ACTIVE";
    public static string PublicationEnded => "ENDED";

    /// <summary>
    /// Listing termination reason caused by exhausted stock
    /// </summary>
    public static string EndedByEmptyStock => "OUT_OF_STOCK";

    /// <summary>
    /// Condition indicating the fact of listing on Allegro
    /// </summary>
    public static string ProductListed => "issue.offers.error.applied.promotion.products.product.not.listed";

    /// <summary>
    /// Order processing statuses
    /// </summary>
    public static string StatusBought => "BOUGHT";
    public static string StatusFilledIn => "FILLED_IN";
    public static string StatusReadyForProcessing => "READY_FOR_PROCESSING";
    public static string StatusCancelled => "CANCELLED";

    /// <summary>
    /// Fulfillment statuses
    /// </summary>
    public static string FulfillmentNew => "NEW";
    public static string FulfillmentProcessing => "PROCESSING";
    public static string FulfillmentSent => "SENT";
    public static string FulfillmentPickedUp => "PICKED_UP";
    public static string FulfillmentReturned => "RETURNED";

    /// <summary>
    /// Terms provider information
    /// </summary>
    public static string ProviderSeller => "SELLER";
    public static string ProviderAllegro => "ALLEGRO";

    /// <summary>
    /// Payment terms
    /// </summary>
    public static string PaymentCashOnDelivery => "CASH_ON_DELIVERY";

    /// <summary>
    /// Condition parameter identifier (Allegro listing reference)
    /// </summary>
    public static string ConditionParameterId => "11323";

    /// <summary>
    /// GTIN/EAN parameter names.
    /// </summary>
    public static string[] GtinParameterNames { get; } =
    [
        "EAN (GTIN)", "Kod EAN"
    ];

    /// <summary>
    /// Brand parameter names.
    /// </summary>
    public static string[] BrandParameterNames { get; } =
    [
        "Marka", "Nazwa odpowiedzialnego producenta", "Nazwa importera"
    ];

    /// <summary>
    /// Manufacturer code parameter names.
    /// </summary>
    public static string[] MpnParameterNames { get; } =
    [
        "Kod producenta", "Numer katalogowy", "MPN"
    ];

    /// <summary>
    /// Fixed order operation backoff schedule. The index is the number of failures occurred.
    /// </summary>
    public static TimeSpan[] RetryDelays { get; } =
    [
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1), TimeSpan.FromHours(2), TimeSpan.FromHours(4),
        TimeSpan.FromHours(8), TimeSpan.FromHours(12), TimeSpan.FromHours(24)
    ];

    /// <summary>
    /// Document number line separator
    /// </summary>
    public static char[] LineSeparators { get; } = ['\r', '\n'];

    #endregion

    #region New product validation limits

    /// <summary>
    /// Minimum product name length on Allegro
    /// </summary>
    public static int MinNameLength => 12;

    /// <summary>
    /// Maximum product name length on Allegro
    /// </summary>
    public static int MaxNameLength => 75;

    /// <summary>
    /// Minimum number of words in the Allegro product name
    /// </summary>
    public static int MinNameWords => 3;

    /// <summary>
    /// Maximum number of images per offer
    /// </summary>
    public static int MaxImages => 16;

    /// <summary>
    /// Maximum description size in bytes
    /// </summary>
    public static int MaxDescriptionBytes => 40000;

    /// <summary>
    /// Maximum number of description sections
    /// </summary>
    public static int MaxDescriptionSections => 100;

    #endregion

    #region New product paths and parameters

    /// <summary>
    /// Maximum length of an offer "external id"
    /// </summary>
    public static int MaxExternalIdLength => 100;

    /// <summary>
    /// Maximum waybill length
    /// </summary>
    public static int MaxWaybillLength => 64;

    /// <summary>
    /// Maximum length of the custom courier name
    /// </summary>
    public static int MaxCarrierNameLength => 30;

    /// <summary>
    /// Safety and warning information size limit
    /// </summary>
    public static int MaxSafetyInformationLength => 5000;

    /// <summary>
    /// Allegro offer URL for the given environment
    /// </summary>
    public static string GetOfferUrl(string offerId, bool sandbox)
    {
        var baseUrl = sandbox ? AllegroDefaults.SandboxAuthUrl : AllegroDefaults.AuthUrl;
        return baseUrl + "/oferta/" + Uri.EscapeDataString(offerId ?? string.Empty);
    }

    /// <summary>
    /// Allegro product URL for the given environment
    /// </summary>
    public static string GetProductUrl(string productId, bool sandbox)
    {
        var baseUrl = sandbox ? AllegroDefaults.SandboxAuthUrl : AllegroDefaults.AuthUrl;
        return baseUrl + "/produkt/" + Uri.EscapeDataString(productId ?? string.Empty);
    }

    /// <summary>
    /// Allegro buyer order URL for the given environment
    /// (<c>https://myseller.allegro.pl/buyer/{checkoutFormId}</c>); on Sandbox the address is <c>4dev.allegro.pl</c>.
    /// </summary>
    public static string GetSalesCenterOrderUrl(string checkoutFormId, bool sandbox) =>
        (sandbox ? "https://4dev.allegro.pl" : "https://myseller.allegro.pl") + "/buyer/" +
        Uri.EscapeDataString(checkoutFormId ?? string.Empty);

    #endregion

    #region Listing and order task constants

    /// <summary>
    /// Maximum number of items added to the queue by autoenqueue in one run.
    /// </summary>
    public static int AutoEnqueuePerRun => 1000;

    /// <summary>
    /// History marker prefix for a product marked as skipped.
    /// </summary>
    public static string SkippedProductMarkerPrefix => "Skipped: ";

    /// <summary>
    /// Status refresh limit per one task execution.
    /// </summary>
    public static int StatusRefreshPerRun => 200;

    /// <summary>
    /// Minimum interval between status refresh attempts for a given mapped product.
    /// </summary>
    public static TimeSpan StatusRefreshInterval => TimeSpan.FromHours(24);

    /// <summary>
    /// Upper time limit for waiting for an asynchronous operation on Allegro.
    /// </summary>
    public static TimeSpan OperationTimeout => TimeSpan.FromHours(24);

    /// <summary>
    /// Number of offers read in one pass of the full reconciliation.
    /// </summary>
    public static int PriceQuantityPageSize => 500;

    /// <summary>
    /// Maximum number of rows accepted by one parameter synchronization request.
    /// </summary>
    public static int MaxRowsPerAdminRequest => 50;

    /// <summary>
    /// Overlap of consecutive incremental import windows.
    /// </summary>
    public static TimeSpan OrdersOverlap => TimeSpan.FromDays(2);

    /// <summary>
    /// Maximum order age at the time of import: orders older than this are not imported.
    /// </summary>
    public static TimeSpan MaxOrdersAge => TimeSpan.FromDays(80);

    #endregion

    #region Order import / carrier plugin constants

    /// <summary>
    /// Default e-mail address of the virtual customer account.
    /// </summary>
    public static string DefaultVirtualCustomerEmail => "dodocustomer@allegro.example";

    /// <summary>
    /// Role (customer role) for virtual accounts.
    /// </summary>
    public static string CustomerRoleSystemName => "MelveVoAllegroDodo";

    /// <summary>
    /// Displayed role name.
    /// </summary>
    public static string CustomerRoleName => "Allegro (Dodo)";

    /// <summary>
    /// Virtual product SKU for the Allegro market.
    /// </summary>
    public static string VirtualProductSku => "ALLEGRO-VIRTUAL";

    /// <summary>
    /// Virtual product name displayed in order details.
    /// </summary>
    public static string VirtualProductName => "Allegro – product ordered";

    /// <summary>
    /// Shipping method name for imported Allegro orders.
    /// </summary>
    public static string FulfillmentShippingMethod => "Allegro Fulfillment";

    /// <summary>
    /// Replacement for removed personal data (RODO).
    /// </summary>
    public static string PiiRemovedText => "[removed]";

    /// <summary>
    /// Size of one personal data cleanup batch.
    /// </summary>
    public static int PiiCleanupBatchSize => 500;

    /// <summary>
    /// Default carrier value used by the hidden shipping computation method.
    /// </summary>
    public static string DefaultCarrierId => "INPOST";

    /// <summary>
    /// Batch size for the consignment creation command.
    /// </summary>
    public static int TrackingBatchSize => 100;

    /// <summary>
    /// Maximum number of failed imports reprocessed per incremental import run.
    /// </summary>
    public static int FailedImportsPerRun => 20;

    /// <summary>
    /// Minimum time interval between consecutive manual import/tracking runs through the button.
    /// </summary>
    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Generic attribute name prefix for order import and tracking tasks.
    /// </summary>
    public static string GenericAttributePrefix => "MelveVoAllegro";

    /// <summary>
    /// Generic attribute name marking a sent consignment.
    /// </summary>
    public static string ShipmentTrackingSentAttribute => "MelveVoAllegroTrackingSent";

    /// <summary>
    /// Hidden general block on the plugin configuration page.
    /// </summary>
    public static string HideGeneralBlock => "MelveVoAllegro.HideGeneralBlock";

    /// <summary>
    /// Hidden tasks block on the plugin configuration page.
    /// </summary>
    public static string HideTasksBlock => "MelveVoAllegro.HideTasksBlock";

    /// <summary>
    /// Hidden license block on the plugin configuration page.
    /// </summary>
    public static string HideLicenseBlock => "MelveVoAllegro.HideLicenseBlock";

    /// <summary>
    /// Hidden Allegro listing search block on the plugin configuration page.
    /// </summary>
    public static string HideListingSearchBlock => "MelveVoAllegro.HideListingSearchBlock";

    /// <summary>
    /// Hidden Allegro order search block on the plugin configuration page.
    /// </summary>
    public static string HideOrderSearchBlock => "MelveVoAllegro.HideOrderSearchBlock";

    /// <summary>
    /// Hidden log search block on the plugin configuration page.
    /// </summary>
    public static string HideLogSearchBlock => "MelveVoAllegro.HideLogSearchBlock";

    /// <summary>
    /// Hidden Allegro listing block on the product details page.
    /// </summary>
    public static string HideProductBlock => "MelveVoAllegro.HideProductBlock";

    /// <summary>
    /// Hidden Allegro listing block on the category details page.
    /// </summary>
    public static string HideCategoryBlock => "MelveVoAllegro.HideCategoryBlock";

    /// <summary>
    /// Hidden Allegro order block on the order details page.
    /// </summary>
    public static string HideOrderBlock => "MelveVoAllegro.HideOrderBlock";

    #endregion

    #region Authorization and views

    /// <summary>
    /// Cookie keeping the authorization flow data (redirect URI and PKCE code verifier)
    /// </summary>
    public static string AuthorizationCookieName => "MelveVoAllegro.Authorization";

    /// <summary>
    /// Options of the authorization flow cookie
    /// </summary>
    public static Microsoft.AspNetCore.Http.CookieOptions AuthorizationCookieOptions => new()
    {
        HttpOnly = true,
        IsEssential = true,
        SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax,
        Expires = DateTimeOffset.UtcNow.AddHours(1)
    };

    /// <summary>
    /// Category map list view path
    /// </summary>
    public static string CategoryMapViewPath => "~/Plugins/MelveVo.Plugin.Marketplace.Allegro/Areas/Admin/Views/AllegroCategoryMap/List.cshtml";

    /// <summary>
    /// Admin comment marking customers created from Allegro orders
    /// </summary>
    public static string CustomerMark => "Created by the Allegro integration";

    #endregion
}
