/*
 * Connects the shop to Allegro accounts and manages the queue of Allegro listings built from shop
 * products. Each account is checked through the HTTP client: EnsureConnectionAsync gets a token
 * and keeps the account's stored LastError in step. The OAuth flow must run in order:
 * StartAuthorizationAsync writes an encrypted cookie holding the redirect URI and PKCE verifier,
 * and CompleteAuthorizationAsync reads it back in the same browser to exchange the code. The queue
 * side decides per product and attribute combination whether a listing is created, reset to
 * Pending, skipped with a marker, or retried and finally abandoned after failed uploads. Offer
 * results from Allegro are copied onto listings, with API errors turned into readable text and
 * stored JSON.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Logger;
using LinqToDB;
using Microsoft.AspNetCore.Http.Extensions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Tax;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Security;
using Nop.Services.Media;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System;
using Microsoft.AspNetCore.Http;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    #region Fields

    protected readonly AddressSettings _addressSettings;
    protected readonly CurrencySettings _currencySettings;
    protected readonly CustomerSettings _customerSettings;
    /// <summary>
    /// Receives debug messages through LogMessageAsync, which writes to it only while showDebugInfo
    /// is enabled.
    /// </summary>
    protected readonly ZENDATRALogger _zendatraLogger;

    protected readonly IAddressService _addressService;
    protected readonly ICountryService _countryService;
    protected readonly ICurrencyService _currencyService;
    protected readonly ICustomerService _customerService;
    protected readonly ICustomNumberFormatter _customNumberFormatter;
    protected readonly IEncryptionService _encryptionService;
    protected readonly IEventPublisher _eventPublisher;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILanguageService _languageService;
    protected readonly Nop.Services.Logging.ILogger _logger;
    protected readonly IOrderProcessingService _orderProcessingService;
    protected readonly IOrderService _orderService;
    protected readonly IProductAttributeFormatter _productAttributeFormatter;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    /// <summary>
    /// Queried directly with LINQ to DB in FindProductBySkuAsync, EnqueueProductAsync and
    /// EnqueueAutomaticAsync.
    /// </summary>
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
    protected readonly ISettingService _settingService;
    protected readonly IShipmentService _shipmentService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreMappingService _storeMappingService;
    protected readonly IStoreService _storeService;
    protected readonly ITaxService _taxService;
    protected readonly TaxSettings _taxSettings;

    protected readonly AllegroAccountService _accountService;
    protected readonly AllegroHttpClient _allegroHttpClient;
    protected readonly AllegroListingBuilder _listingBuilder;
    protected readonly AllegroListingService _listingService;
    protected readonly AllegroLogService _logService;
    protected readonly AllegroOrderService _allegroOrderService;

    /// <summary>
    /// Supplies the license status and license message used by CheckLicenseAsync.
    /// </summary>
    protected readonly AllegroMarketplacePlugin _vsn;

    #endregion

    #region Ctor

    /// <summary>
    /// Stores each injected dependency as is; nothing is checked for null here.
    /// </summary>
    public AllegroManager(AddressSettings addressSettings,
        CurrencySettings currencySettings,
        CustomerSettings customerSettings,
        ZENDATRALogger zendatraLogger,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter,
        IEncryptionService encryptionService,
        IEventPublisher eventPublisher,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        Nop.Services.Logging.ILogger logger,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
        ISettingService settingService,
        IShipmentService shipmentService,
        IStaticCacheManager staticCacheManager,
        IStoreMappingService storeMappingService,
        IStoreService storeService,
        ITaxService taxService,
        TaxSettings taxSettings,
        AllegroAccountService accountService,
        AllegroHttpClient allegroHttpClient,
        AllegroListingBuilder listingBuilder,
        AllegroListingService listingService,
        AllegroLogService logService,
        AllegroOrderService allegroOrderService,
        AllegroMarketplacePlugin vsn)
    {
        _addressSettings = addressSettings;
        _currencySettings = currencySettings;
        _customerSettings = customerSettings;
        _zendatraLogger = zendatraLogger;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _encryptionService = encryptionService;
        _eventPublisher = eventPublisher;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _logger = logger;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productRepository = productRepository;
        _productAttributeCombinationRepository = productAttributeCombinationRepository;
        _settingService = settingService;
        _shipmentService = shipmentService;
        _staticCacheManager = staticCacheManager;
        _storeMappingService = storeMappingService;
        _storeService = storeService;
        _taxService = taxService;
        _taxSettings = taxSettings;
        _accountService = accountService;
        _allegroHttpClient = allegroHttpClient;
        _listingBuilder = listingBuilder;
        _listingService = listingService;
        _logService = logService;
        _allegroOrderService = allegroOrderService;
        _vsn = vsn;
    }

    #endregion

    #region Utilities

    protected async Task LogMessageAsync(string message)
    {
        // Settings are loaded again on every call, so a change to showDebugInfo takes effect on
        // the next message.
        if ((await LoadSettingsAsync()).showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Records a note on a Nop order.
    /// </summary>
    protected async Task AddOrderNoteAsync(int orderId, string note)
    {
        // Notes are prefixed so they can be told apart from other order notes, hidden from the
        // customer and stamped in UTC.
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = orderId,
            Note = "MelveVo Allegro: " + note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Returns a human-readable reason when the plugin license prevents syncing or publishing offers, otherwise null.
    /// </summary>
    protected async Task<string> CheckLicenseAsync()
    {
        // A non-null result means syncing or publishing is blocked; callers treat null as
        // permission to go on.
        try
        {
            var status = await _vsn.GetLicenseStatusAsync();
            // Only the two expired statuses block; any other status returns null.
            if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
                return await _vsn.GetMessageAboutLicenceAsync();

            return null;
        }
        catch (Exception ex)
        {
            // A failure while reading the license is not rethrown; its message becomes the
            // blocking reason, so an error here stops work instead of allowing it.
            return ex.Message;
        }
    }

    /// <summary>
    /// Gets configured accounts that can be used for Allegro API operations.
    /// When accountId is positive only that account is returned; otherwise all active accounts are returned.
    /// </summary>
    protected async Task<IList<AllegroAccount>> GetActiveAccountsAsync(int? accountId = null,
        Func<AllegroAccount, bool> predicate = null)
    {
        // With accountId null or 0 every active account passes; with accountId 5 only account 5
        // passes, and an inactive account 5 gives an empty list because only active accounts are
        // fetched. The optional predicate filters what is left.
        return (await _accountService.GetAllAccountsAsync(activeOnly: true))
            .Where(account => !accountId.HasValue || accountId <= 0 || account.Id == accountId.Value)
            .Where(account => predicate == null || predicate(account))
            .ToList();
    }

    protected static TimeSpan GetRetryDelay(int attempts)
    {
        // Attempts are clamped into the table's range before the one-based to zero-based shift, so
        // 0 or a negative count uses the first delay and a count past the end keeps using the
        // last. With three delays, attempts 1 gives index 0 and attempts 7 gives index 2.
        var index = Math.Clamp(attempts, 1, AllegroDefaults.RetryDelays.Length) - 1;
        return AllegroDefaults.RetryDelays[index];
    }

    /// <summary>
    /// Gets an access token for the account, logging connection errors - only an error status change is saved and
    /// logged. Returns the error, or null on success.
    /// </summary>
    protected virtual async Task<string> EnsureConnectionAsync(AllegroAccount account, AllegroLogType logType)
    {
        // The token itself is discarded; only the error text decides the outcome.
        var (_, error) = await _allegroHttpClient.GetAccessTokenAsync(account);
        if (string.IsNullOrEmpty(error))
        {
            // A stored error is cleared once the connection works again, and the database is
            // touched only when there was something to clear.
            if (!string.IsNullOrEmpty(account.LastError))
            {
                account.LastError = null;
                await _accountService.UpdateLastErrorAsync(account.Id, null);
            }

            return null;
        }

        // Only a new or changed error is saved and written to the plugin log, always as a
        // Connection entry whatever logType is; repeating the same error on later runs goes to the
        // debug log with logType instead, so each run does not add another error record.
        if (!string.Equals(account.LastError, error, StringComparison.InvariantCulture))
        {
            account.LastError = error;
            await _accountService.UpdateLastErrorAsync(account.Id, error);
            await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Error,
                $"Connection error for account {account.Name}: {error}");
        }
        else
        {
            await LogMessageAsync($"{logType}: skipped for account {account.Name} - {error}");
        }

        return error;
    }

    /// <summary>
    /// Returns false for null, deleted, or any product type other than simple.
    /// </summary>
    protected static bool IsValidProduct(Product product)
    {
        // Allegro listings currently map from simple products only.
        return product != null
            && !product.Deleted
            && product.ProductType == ProductType.SimpleProduct;
    }

    /// <summary>
    /// Finds the product and, when it has product attributes, the attribute combination matching the given seller sku
    /// (combinations store the seller sku in the SKU column).
    /// </summary>
    protected virtual async Task<(Product product, ProductAttributeCombination combination)> FindProductBySkuAsync(
        AllegroAccount account, string sku)
    {
        // A blank sku never reaches the database and yields a pair of nulls.
        if (string.IsNullOrWhiteSpace(sku))
            return (null, null);

        // Match the seller sku with a single indexed query on each table.
        var combination = await _productAttributeCombinationRepository.Table
            .Where(c => c.Sku == sku)
            .FirstOrDefaultAsync();

        // A combination whose SKU matches wins over a product with the same SKU; if that
        // combination's product is deleted, the result is null and no product-level match is
        // tried.
        Product product;
        if (combination != null)
            product = await _productRepository.Table.Where(p => p.Id == combination.ProductId && !p.Deleted)
                .FirstOrDefaultAsync();
        else
            product = await _productRepository.Table.Where(p => p.Sku == sku && !p.Deleted).FirstOrDefaultAsync();

        // The product must also be mapped to the account's store, otherwise both values come back
        // null even when the SKU matched.
        if (product == null || !await _storeMappingService.AuthorizeAsync(product, account.StoreId))
            return (null, null);

        return (product, combination);
    }

    /// <summary>
    /// Gets Allegro settings.
    /// </summary>
    public virtual async Task<AllegroMarketplaceSettings> LoadSettingsAsync()
    {
        return await _settingService.LoadSettingAsync<AllegroMarketplaceSettings>();
    }

    /// <summary>
    /// Gets a redirect URI based on the account store (used when granting users access).
    /// </summary>
    public virtual async Task<string> GetRedirectUriAsync(AllegroAccount account)
    {
        // Falls back to the first store when the account's store cannot be found; with no usable
        // store URL the result is null and authorization cannot start.
        var store = await _storeService.GetStoreByIdAsync(account.StoreId)
            ?? (await _storeService.GetAllStoresAsync()).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(store?.Url))
            return null;

        // Trailing slashes are stripped so the callback path is not joined with a doubled slash.
        return store.Url.Trim().TrimEnd('/') + AllegroDefaults.CallbackPath;
    }

    /// <summary>
    /// Starts the OAuth authorization code flow. Returns the authorization URL and error message (if any).
    /// </summary>
    public virtual async Task<(string authorizationUrl, string error)> StartAuthorizationAsync(AllegroAccount account)
    {
        // Account access data is validated before any redirect URI is built or a request is sent.
        var (success, error) = await _allegroHttpClient.CheckAccessDataAsync(account);
        if (!success)
            return (null, error);

        var redirectUri = await GetRedirectUriAsync(account);
        if (string.IsNullOrEmpty(redirectUri))
            return (null, "Allegro - Application URI is not configured. Add a store with a URL address.");

        // The state value carries the account id so the callback can tell which account is being
        // authorized.
        var result = await _allegroHttpClient.StartAuthorizationAsync(account, redirectUri,
            state: $"account={account.Id}");
        if (!result.IsSuccess)
        {
            var apiError = FormatError(result.Error);
            await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Error,
                $"Unable to start authorization: {apiError}");
            return (null, apiError);
        }

        // Remember the flow data (redirect URI and - when enabled - PKCE code verifier) in browser cookies.
        HttpContext.Response.Cookies.Append(AllegroDefaults.AuthorizationCookieName,
            _encryptionService.EncryptText(redirectUri + "|" + (result.Data.CodeVerifier ?? string.Empty)),
            AllegroDefaults.AuthorizationCookieOptions);

        return (result.Data.AuthorizationUrl, null);
    }

    /// <summary>
    /// Completes the OAuth authorization code flow and saves refresh tokens. Returns an error message (if any).
    /// </summary>
    public virtual async Task<string> CompleteAuthorizationAsync(AllegroAccount account, string code)
    {
        // An empty code is rejected before any redirect URI or cookie is read.
        if (string.IsNullOrWhiteSpace(code))
            return "Allegro - Authorization code is empty";

        // The redirect URI is chosen in three steps, each overriding the last: the store URL, then
        // the scheme and host of the current request plus the callback path, then the first cookie
        // part when it is not blank. The exchange must use the same URI that started the flow.
        var redirectUri = await GetRedirectUriAsync(account);
        if (Uri.TryCreate(HttpContext.Request.GetDisplayUrl(), UriKind.Absolute, out var requestUri))
            redirectUri = $"{requestUri.Scheme}://{requestUri.Authority}{AllegroDefaults.CallbackPath}";

        string codeVerifier = null;
        if (HttpContext.Request.Cookies.TryGetValue(AllegroDefaults.AuthorizationCookieName, out var data) && !string.IsNullOrEmpty(data))
        {
            // The second cookie part becomes the code verifier; when the flow ran without PKCE it
            // is an empty string rather than null.
            var dataParts = _encryptionService.DecryptText(data).Split('|');
            if (!string.IsNullOrWhiteSpace(dataParts.FirstOrDefault()))
                redirectUri = dataParts.First();

            if (dataParts.Length > 1)
                codeVerifier = dataParts[1];
        }

        var result = await _allegroHttpClient.ExchangeAuthorizationCodeAsync(account, code, redirectUri, codeVerifier);
        if (!result.IsSuccess)
        {
            var apiError = FormatError(result.Error);
            await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Error,
                $"Unable to complete authorization: {apiError}");
            return apiError;
        }

        // Only the refresh token and its expiry are saved for the account; later calls get access
        // tokens from it.
        await _accountService.UpdateAuthorizationAsync(account.Id, result.Data.RefreshToken, result.Data.ExpiresAt);

        await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Success,
            $"Authorized Allegro access, refresh token expires: {result.Data.ExpiresAt:yyyy-MM-dd HH:mm}");

        return null;
    }

    /// <summary>
    /// Checks the connection for the account by retrieving the tokens.
    /// </summary>
    public virtual async Task<(string accountName, string error, string infoText)> TestConnectionAsync(AllegroAccount account)
    {
        // Failed validation is logged and returned with the account name so the caller can report
        // on several accounts at once.
        var (success, error) = await _allegroHttpClient.CheckAccessDataAsync(account);
        if (!success)
        {
            await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Error,
                $"Unable to connect for account {account.Name}: {error}");
            return (account.Name, error, null);
        }

        // The expiry shown is read from the account through AllegroHttpClient after the check
        // above has run.
        var infoText = $"Connecting to Allegro.pl was successful. Token expitation time: {AllegroHttpClient.GetAccessTokenExpiresAt(account):yyyy-MM-dd HH:mm}";

        await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Success, infoText);

        return (account.Name, null, infoText);
    }

    /// <summary>
    /// Gets account categories, payment methods and carriers.
    /// </summary>
    public virtual async Task<AllegroAccountLists> GetAccountListsAsync(AllegroAccount account)
    {
        // A connection or category failure stops here and sets Error; payment method and carrier
        // failures are only logged, leaving their lists at their defaults while Error stays null.
        var result = new AllegroAccountLists();

        var error = await EnsureConnectionAsync(account, AllegroLogType.Connection);
        if (!string.IsNullOrEmpty(error))
        {
            result.Error = error;
            return result;
        }

        var categoryResponse = await _allegroHttpClient.GetAccountCategoriesAsync(account);
        var categoryError = FormatError(categoryResponse.Error);
        if (!categoryResponse.IsSuccess)
        {
            await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Error,
                $"Unable to load seller categories: {categoryError}");
            result.Error = categoryError;
            return result;
        }

        // Categories are sorted by their path, and the path becomes the display name; a null
        // payload gives an empty list.
        result.Categories = (categoryResponse.Data ?? [])
            .OrderBy(category => category.Path)
            .Select(category => new AllegroListItem { Id = category.Id.ToString(), Name = category.Path })
            .ToList();

        var paymentResponse = await _allegroHttpClient.GetPaymentMethodsAsync(account);
        if (paymentResponse.IsSuccess)
        {
            // On success the payment methods are taken as returned, with each id turned into text.
            result.PaymentMethods = paymentResponse.Data
                .Select(method => new AllegroListItem
                {
                    Id = method.Id.ToString(),
                    Name = method.Name
                })
                .ToList();
        }
        else
        {
            await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Error,
                $"Unable to load payment methods: {FormatError(paymentResponse.Error)}");
        }

        // A null carrier list is taken as failure, and carriersError is logged.
        var (carriers, carriersError) = await GetCarriersAsync(account);
        if (carriers != null)
            result.Carriers = carriers;
        else
        {
            await _logService.LogAsync(account, AllegroLogType.Connection, AllegroLogLevel.Error,
                $"Unable to load delivery services: {carriersError}");
        }

        return result;
    }

    /// <summary>
    /// Gets a single category by identifier.
    /// </summary>
    public virtual async Task<(CategoryItem category, string error)> GetCategoryAsync(AllegroAccount account,
        string categoryId)
    {
        // Only stored credentials are checked here, not a live token, so a token problem shows up
        // as a failed category request.
        if (!AllegroAccountService.HasCredentials(account))
            return (null, "Connection setup is not finished");

        var response = await _allegroHttpClient.GetCategoryAsync(account, categoryId);
        if (!response.IsSuccess || response.Data == null)
        {
            await _logService.LogAsync(account, AllegroLogType.Catalog, AllegroLogLevel.Error,
                $"Unable to load category {categoryId}: {response.Error}", response.FormatDetails());
            // The raw API error is returned, or a generic message when the response carried none.
            return (null, response.Error ?? "Unable to load category");
        }

        return (response.Data, null);
    }

    /// <summary>
    /// Gets parameters defined within a specified category along with their basic metadata.
    /// </summary>
    public virtual async Task<(IList<CategoryParameter> parameters, string error)> GetCategoryParametersAsync(
        AllegroAccount account, string categoryId)
    {
        // Logs catalog-related connection problems under the Catalog type through
        // EnsureConnectionAsync.
        var error = await EnsureConnectionAsync(account, AllegroLogType.Catalog);
        if (!string.IsNullOrEmpty(error))
            return (null, error);

        var parametersResponse = await _allegroHttpClient.GetCategoryParametersAsync(account, categoryId);
        if (!parametersResponse.IsSuccess)
        {
            await _logService.LogAsync(account, AllegroLogType.Catalog, AllegroLogLevel.Error,
                $"Unable to get category parameters: {FormatError(parametersResponse.Error)}");
            return (null, FormatError(parametersResponse.Error));
        }

        // A response without parameters yields an empty list rather than null.
        return (parametersResponse.Data.Parameters ?? new List<CategoryParameter>(), null);
    }

    /// <summary>
    /// Finds the categories whose name contains the given text (Allegro category suggestion based on offer name).
    /// </summary>
    public virtual async Task<(IList<AllegroListItem> categories, string error)> GetMatchingCategoriesAsync(
        AllegroAccount account, string name)
    {
        // Matching is a case-insensitive substring test on the category name in the current
        // culture; an empty name matches every category.
        if (!AllegroAccountService.HasCredentials(account))
            return (null, "Connection setup is not finished");

        var response = await _allegroHttpClient.GetAccountCategoriesAsync(account);
        if (!response.IsSuccess)
            return (null, FormatError(response.Error));

        return (response.Data
            .Where(category => category.Name.Contains(name, StringComparison.CurrentCultureIgnoreCase))
            .Select(category => new AllegroListItem { Id = category.Id, Name = category.Path })
            .ToList(), null);
    }

    /// <summary>
    /// Clears Allegro cache.
    /// </summary>
    public virtual async Task ClearCacheAsync()
    {
        // Removes every cache entry whose key starts with the plugin prefix.
        await _staticCacheManager.RemoveByPrefixAsync(AllegroDefaults.CacheKeyPrefix);
    }

    /// <summary>
    /// Deletes log records older than the configured retention period.
    /// </summary>
    public virtual async Task DeleteOldLogRecordsAsync()
    {
        var settings = await LoadSettingsAsync();
        // A retention of zero or less keeps all log records.
        if (settings.LogRetentionDays <= 0)
            return;

        // With a retention of 30 days, records older than now minus 30 days are deleted.
        await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
    }

    /// <summary>
    /// Returns the reason why a product cannot be published (null when eligible).
    /// </summary>
    public virtual async Task<string> GetIneligibilityReasonAsync(AllegroAccount account, Product product)
    {
        // Checks run in a fixed order and the first failure is returned, so a deleted product
        // reports "not found" before any type or visibility reason.
        if (product == null || product.Deleted)
            return "Product was not found";

        if (product.ProductType != ProductType.SimpleProduct)
            return "Allegro listings currently support simple products only";

        if (!product.Published)
            return "Product is unpublished";

        if (!product.VisibleIndividually)
            return "Product is not visible individually";

        if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
            return "Product is not mapped to account store";

        return null;
    }

    /// <summary>
    /// Maps Allegro publication status to the plugin listing status.
    /// </summary>
    protected static AllegroListingStatus MapPublicationStatus(string publicationStatus)
    {
        // Comparison ignores case; null or any unknown status maps to Submitted.
        return publicationStatus?.ToUpperInvariant() switch
        {
            "ACTIVE" => AllegroListingStatus.Active,
            "INACTIVE" => AllegroListingStatus.Inactive,
            "ENDED" => AllegroListingStatus.Ended,
            _ => AllegroListingStatus.Submitted
        };
    }

    /// <summary>
    /// Converts API errors to a readable text, expanding category parameter ids into names where possible.
    /// </summary>
    protected static string FormatErrors(IList<ApiError> errors, IList<CategoryParameter> parameters = null)
    {
        // Null or empty error lists give null so callers can clear the stored error.
        if (errors?.Any() != true)
            return null;

        return string.Join("; ",
            errors.Select(error =>
            {
                var result = AllegroHttpClient.FormatError(error);

                // offendingProperties is read from the error metadata as text; when category
                // parameters are known, each run of 20 or more letters and digits in it is taken
                // as a parameter id.
                var offending = error.Metadata?["offendingProperties"]?.ToString();
                if (!string.IsNullOrWhiteSpace(offending) && parameters != null)
                {
                    // Each id found is replaced by the parameter's name when the list has it and
                    // kept as is otherwise, so with two ids of which only the first is known the
                    // suffix reads "attributes: name-of-first, second-id".
                    var names = Regex.Matches(offending, @"[0-9A-Za-z]{20,}")
                        .Select(match => parameters.FirstOrDefault(parameter => parameter.Id == match.Value)?.Name
                            ?? match.Value);
                    result += $" - attributes: {string.Join(", ", names)}";
                }
                else if (error.Metadata?.HasValues == true)
                    result += $" - {error.Metadata.ToString(Formatting.None)}";

                return result;
            }));
    }

        #endregion

    #region Listing queue and offers

    /// <summary>
    /// Regular expression of the key part that precedes a combination identifier in a generated seller sku
    /// </summary>
    public const string CombinationSkuPrefix = ".+-";

    /// <summary>
    /// Current HTTP context
    /// </summary>
    protected static HttpContext HttpContext => EngineContext.Current.Resolve<IHttpContextAccessor>().HttpContext;

    /// <summary>
    /// Gets a locale resource
    /// </summary>
    protected static string T(string resourceKey) =>
        EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(resourceKey).GetAwaiter().GetResult();

    /// <summary>
    /// Amounts of an imported order: the order currency rate and the first tax rate found on its items
    /// </summary>
    public struct CurrencyState
    {
        /// <summary>
        /// Order currency rate.
        /// </summary>
        public decimal currencyRate;
        /// <summary>
        /// First tax rate found on the order items, null until one is seen.
        /// </summary>
        public decimal? firstRate;
    }

    /// <summary>
    /// Wraps the rate in a CurrencyState and rounds the converted amount to two decimals with the
    /// default banker's rounding, so 2.345 becomes 2.34 and 2.355 becomes 2.36.
    /// </summary>
    protected static decimal ConvertToStoreCurrencyRounded(decimal amount, ref decimal currencyRate)
    {
        var state = new CurrencyState { currencyRate = currencyRate };
        return Math.Round(ConvertToStoreCurrency(amount, ref state), 2);
    }

    /// <summary>
    /// Same rounding as above, applied to the amount after ExcludeTax, with only the first tax rate
    /// set in the state.
    /// </summary>
    protected static decimal ExcludeTaxRounded(decimal amount, ref decimal? firstRate)
    {
        var state = new CurrencyState { firstRate = firstRate };
        return Math.Round(ExcludeTax(amount, ref state), 2);
    }

    /// <summary>
    /// Blank error text becomes null; other text is trimmed.
    /// </summary>
    protected static string FormatError(string error) => string.IsNullOrWhiteSpace(error) ? null : error.Trim();

    /// <summary>
    /// Converts API errors to the JSON stored with the listing (null when there are none)
    /// </summary>
    protected static string SerializeIssues(IList<ApiError> errors, IList<CategoryParameter> parameters = null)
    {
        // Null or empty error lists give null so the stored issues are cleared.
        if (errors?.Any() != true)
            return null;

        // Each error is stored with its code, readable message and the name of the first parameter
        // whose id appears in its offendingProperties, and the JSON is cut to 4000 characters to
        // fit the column.
        return CommonHelper.EnsureMaximumLength(JsonConvert.SerializeObject(errors.Select(error => new
        {
            error.Code,
            Message = AllegroHttpClient.FormatError(error),
            Parameter = parameters?.FirstOrDefault(parameter => error.Metadata?["offendingProperties"]?.ToString()
                .Contains(parameter.Id, StringComparison.InvariantCulture) == true)?.Name
        }), Formatting.None), 4000);
    }

    /// <summary>
    /// Copies the offer state returned by Allegro to the listing
    /// </summary>
    protected static void ApplyOffer(AllegroListing listing, ProductOfferResponse offer)
    {
        // A null offer leaves the listing unchanged.
        if (offer == null)
            return;

        // Id, publication status and category are only replaced when the offer carries them, but
        // EndedBy is always overwritten, so an offer without publication data clears it.
        listing.OfferId = offer.Id ?? listing.OfferId;
        listing.PublicationStatus = offer.Publication?.Status ?? listing.PublicationStatus;
        listing.EndedBy = offer.Publication?.EndedBy;
        listing.AllegroCategoryId = offer.Category?.Id ?? listing.AllegroCategoryId;
        // The catalog product id comes from the first product-set entry and is cut to 100
        // characters.
        var catalogProductId = offer.ProductSet?.FirstOrDefault()?.Product?.Id;
        if (!string.IsNullOrEmpty(catalogProductId))
            listing.CatalogProductId = CommonHelper.EnsureMaximumLength(catalogProductId, 100);
        // Error text and issues are rebuilt from the offer's validation, so an offer with no
        // validation errors clears both.
        listing.LastError = CommonHelper.EnsureMaximumLength(FormatErrors(offer.Validation?.Errors, null), 4000);
        listing.LastIssues = SerializeIssues(offer.Validation?.Errors);
    }

    protected static bool IsSkippedProductMarker(AllegroListing listing)
    {
        // A listing counts as a skip marker only when it is Skipped, has no offer, and its error
        // starts with the prefix written by SkipListingAsync; a Skipped listing with other error
        // text is not one.
        return listing?.Status == AllegroListingStatus.Skipped && string.IsNullOrEmpty(listing.OfferId)
            && listing.LastError?.StartsWith(AllegroDefaults.SkippedProductMarkerPrefix, StringComparison.InvariantCulture) == true;
    }

    /// <summary>
    /// Prepares a removed listing for a new offer
    /// </summary>
    protected static void ResetRemovedListing(AllegroListing listing)
    {
        // Only Removed listings are reset; other statuses keep their offer data.
        if (listing.Status != AllegroListingStatus.Removed)
            return;

        // Offer identity, hash, price and quantity are cleared so the next upload creates a new
        // offer instead of updating the removed one.
        listing.OfferId = null;
        listing.OperationId = null;
        listing.PublicationStatus = null;
        listing.EndedBy = null;
        listing.DataHash = null;
        listing.LastPrice = null;
        listing.LastQuantity = null;
    }

    /// <summary>
    /// Marks a listing that cannot be published as skipped
    /// </summary>
    protected virtual async Task SkipListingAsync(AllegroAccount account, AllegroListing listing, string reason)
    {
        listing.Status = AllegroListingStatus.Skipped;
        // The marker prefix lets IsSkippedProductMarker recognise this listing later, and no retry
        // time is set, so the queue does not pick it up again.
        listing.LastError = CommonHelper.EnsureMaximumLength(AllegroDefaults.SkippedProductMarkerPrefix + reason, 4000);
        listing.NextAttemptOnUtc = null;
        listing.SubmittedOnUtc = DateTime.UtcNow;
        await _listingService.UpdateListingAsync(listing);

        await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Warning,
            $"Product {listing.Sku} skipped: {reason}", productId: listing.ProductId, sku: listing.Sku);
    }

    /// <summary>
    /// Records a failed upload; the listing is retried on the delay schedule until the attempts run out
    /// </summary>
    protected virtual async Task FailListingAsync(AllegroAccount account, AllegroListing listing, string error,
        string issues = null, string details = null)
    {
        // Attempts rise by one per failure; a MaxAttempts below 1 is treated as 1. With
        // MaxAttempts 3, failures one and two leave the listing in Error, retried after
        // GetRetryDelay(1) and GetRetryDelay(2), and the third marks it Abandoned with no next
        // attempt.
        var settings = await LoadSettingsAsync();
        listing.Attempts++;
        listing.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        // Issues are replaced even when null, so a failure without structured errors clears issues
        // from an earlier attempt.
        listing.LastIssues = issues;
        listing.SubmittedOnUtc = DateTime.UtcNow;
        if (listing.Attempts >= Math.Max(1, settings.MaxAttempts))
        {
            listing.Status = AllegroListingStatus.Abandoned;
            listing.NextAttemptOnUtc = null;
        }
        else
        {
            listing.Status = AllegroListingStatus.Error;
            listing.NextAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(listing.Attempts));
        }

        await _listingService.UpdateListingAsync(listing);

        await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Error,
            $"Product {listing.Sku}: {error}", details, productId: listing.ProductId, sku: listing.Sku);
    }

    /// <summary>
    /// Deletes an offer that was never published
    /// </summary>
    protected virtual async Task<(bool Success, int StatusCode, string Error, string Details)> DeleteOfferAsync(
        AllegroAccount account, AllegroListing listing)
    {
        // Returns the raw outcome so the caller can decide by status code what to do with the
        // listing.
        var response = await _allegroHttpClient.DeleteOfferAsync(account, listing.OfferId);
        return (response.IsSuccess, response.StatusCode, response.Error, response.FormatDetails());
    }

    /// <summary>
    /// Ends a published offer
    /// </summary>
    protected virtual async Task<(bool Success, int StatusCode, string Error, string Details)> EndProductOfferAsync(
        AllegroAccount account, AllegroListing listing)
    {
        // Ending is an update of the offer's publication status, not a delete, so the offer stays
        // on Allegro as ended.
        var response = await _allegroHttpClient.UpdateProductOfferAsync(account, listing.OfferId,
            new ProductOfferRequest { Publication = new OfferPublication { Status = AllegroDefaults.PublicationEnded } });
        return (response.IsSuccess, response.StatusCode, response.Error, response.FormatDetails());
    }

    /// <summary>
    /// Adds listings of a product (one per attribute combination) to the queue of an account
    /// </summary>
    /// <param name="manual">Whether the administrator asked for it; an automatic run marks an ineligible product as skipped</param>
    protected virtual async Task<(IList<AllegroListing> Listings, IList<string> Errors)> EnqueueProductAsync(AllegroAccount account,
        Product product, bool manual)
    {
        // The eligibility reason is computed once and applies to every combination of the product.
        var listings = new List<AllegroListing>();
        var errors = new List<string>();
        var reason = await GetIneligibilityReasonAsync(account, product);
        var combinations = await _productAttributeCombinationRepository.Table
            .Where(combination => combination.ProductId == product.Id).OrderBy(combination => combination.Id).ToListAsync();
        // A product without combinations is handled as one null combination, which gives a single
        // listing with CombinationId 0.
        foreach (var combination in combinations.Any() ? combinations : new List<ProductAttributeCombination> { null })
        {
            var listing = await _listingService.GetListingAsync(account.Id, product.Id, combination?.Id ?? 0);
            if (!string.IsNullOrEmpty(reason))
            {
                // A manual request for an ineligible product records one error and stops, so no
                // listing of that product is created or returned.
                if (manual)
                {
                    errors.Add($"{product.Name}: {reason}");
                    break;
                }

                // An automatic run leaves existing listings of an ineligible product untouched.
                if (listing != null)
                    continue;
            }

            // Once the product is eligible again, an old skip marker is deleted so a fresh Pending
            // listing is created below with the current SKU.
            if (IsSkippedProductMarker(listing) && string.IsNullOrEmpty(reason))
            {
                await _listingService.DeleteListingAsync(listing);
                listing = null;
            }

            var sku = _listingBuilder.GetSku(account, product, combination);
            // A product without a value for the key that builds the SKU gets no listing; the loop
            // goes on with the next combination.
            if (string.IsNullOrEmpty(sku))
            {
                errors.Add($"{product.Name}: no product key value for the SKU");
                continue;
            }

            var now = DateTime.UtcNow;
            if (listing == null)
            {
                // The SKU is cut to the longest external id Allegro accepts; an existing listing
                // keeps the SKU it was created with.
                listing = new AllegroListing
                {
                    AccountId = account.Id,
                    ProductId = product.Id,
                    CombinationId = combination?.Id ?? 0,
                    Sku = CommonHelper.EnsureMaximumLength(sku, AllegroDefaults.MaxExternalIdLength),
                    Status = AllegroListingStatus.Pending,
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                };
                await _listingService.InsertListingAsync(listing);

                // An automatic run still inserts a listing for an ineligible product and marks it
                // skipped, and it is not added to the returned list.
                if (!string.IsNullOrEmpty(reason))
                {
                    await SkipListingAsync(account, listing, reason);
                    continue;
                }
            }
            else if (listing.Status is AllegroListingStatus.Removed or AllegroListingStatus.Skipped or AllegroListingStatus.Abandoned)
            {
                ResetRemovedListing(listing);
                listing.Status = AllegroListingStatus.Pending;
                listing.Attempts = 0;
                listing.NextAttemptOnUtc = null;
                listing.LastError = null;
                await _listingService.UpdateListingAsync(listing);
            }

            // The returned list includes listings that were already queued, so its count is not
            // the number of new entries.
            listings.Add(listing);
        }

        return (listings, errors);
    }

    /// <summary>
    /// Queues the store's products that have no listing yet on an account in automatic mode
    /// </summary>
    protected virtual async Task EnqueueAutomaticAsync(AllegroAccount account)
    {
        // Loads every published, non-deleted simple product ordered by id; store mapping and
        // visibility are checked later through EnqueueProductAsync, which marks such products
        // skipped.
        var products = await _productRepository.Table
            .Where(product => !product.Deleted && product.Published && product.ProductTypeId == (int)ProductType.SimpleProduct)
            .OrderBy(product => product.Id).ToListAsync();
        var queued = 0;
        foreach (var product in products)
        {
            // The cap is checked before each product, so the last product can pass it: with a cap
            // of 100, 99 queued and a product with 5 combinations, the run ends with 104.
            if (queued >= AllegroDefaults.AutoEnqueuePerRun)
                break;

            // Any existing listing on this account, including a skip marker, excludes the product,
            // so automatic mode queues each product at most once per account.
            if ((await _listingService.GetListingsByProductAsync(product.Id, account.Id)).Any())
                continue;

            var (listings, _) = await EnqueueProductAsync(account, product, false);
            // Skipped listings are not returned by EnqueueProductAsync, so they do not count
            // toward the cap.
            queued += listings.Count;
        }

        // A run that queued nothing writes no log record.
        if (queued > 0)
            await _logService.LogAsync(account, AllegroLogType.Listing, AllegroLogLevel.Success, $"{queued} product(s) queued automatically");
    }

    #endregion
}
