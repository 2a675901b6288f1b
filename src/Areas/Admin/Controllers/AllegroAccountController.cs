/*
 * Serves the admin pages for Allegro marketplace accounts: a paged grid, create and edit forms,
 * the OAuth connect and callback round trip, a connection test and deletion. For display, an
 * entity is copied into an AccountModel by PrepareModelAsync, which then fills the connection
 * details and the dropdowns. Dropdown contents come from Allegro through AllegroManager only for
 * saved accounts. A posted form is validated, written back by MapModelToAccountAsync, saved
 * through AllegroAccountService, and routed by AfterSave. An edit that changes the application
 * credentials also resets the connection, drops the cached access token and clears the manager's
 * cache.
 */
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Controllers;

/// <summary>
/// Contains the Admin section actions of the Allegro accounts
/// </summary>
public class AllegroAccountController : BaseAdminController
{
	#region Fields

	protected readonly IDateTimeHelper _dateTimeHelper;
	protected readonly ILocalizationService _localizationService;
	protected readonly INotificationService _notificationService;
	protected readonly IStoreService _storeService;
	/// <summary>
	/// Reads, inserts, updates and deletes accounts, and finds an account again by its OAuth state
	/// during the callback.
	/// </summary>
	protected readonly AllegroAccountService _accountService;
	/// <summary>
	/// Used only to fetch listing counts per account and status for the grid.
	/// </summary>
	protected readonly AllegroListingService _listingService;
	/// <summary>
	/// Handles every Allegro-side call here: account lists, carriers, redirect URI, authorization
	/// link, code exchange, status check and cache clearing.
	/// </summary>
	protected readonly AllegroManager _allegroManager;

	#endregion

	#region Ctor

	public AllegroAccountController(
		IDateTimeHelper dateTimeHelper,
		ILocalizationService localizationService,
		INotificationService notificationService,
		IStoreService storeService,
		AllegroAccountService accountService,
		AllegroListingService listingService,
		AllegroManager allegroManager)
	{
		_dateTimeHelper = dateTimeHelper;
		_localizationService = localizationService;
		_notificationService = notificationService;
		_storeService = storeService;
		_accountService = accountService;
		_listingService = listingService;
		_allegroManager = allegroManager;
	}

	#endregion

	#region Common

	/// <summary>
	/// Adds the Allegro list items to the dropdown list, keeping the currently selected value if it is no longer present on the list
	/// </summary>
	/// <param name="list">Dropdown list</param>
	/// <param name="items">Items received from Allegro</param>
	/// <param name="value">Currently selected value</param>
	/// <param name="emptyText">Text of the empty (null identifier) item, if any</param>
	protected static void FillList(IList<SelectListItem> list, IEnumerable<AllegroListItem> items, string value, string emptyText)
	{
		// A null emptyText adds no blank entry; the carrier list passes null. The blank entry's
		// empty value is turned into null by CleanNullable when the form is saved.
		if (emptyText is not null)
			list.Add(new SelectListItem(emptyText, string.Empty));

		// A null item sequence is treated as empty, so a failed or skipped fetch still yields a
		// usable list.
		foreach (var item in items ?? Enumerable.Empty<AllegroListItem>())
		{
			// The label shows both name and identifier, e.g. Name "Standard" with Id "42" gives
			// "Standard [42]"; the identifier is the posted value.
			list.Add(new SelectListItem($"{item.Name} [{item.Id}]", item.Id));
		}

		// Keeps a saved identifier selectable even when Allegro no longer returns it, labelled
		// with the raw identifier. The case-insensitive check stops "ABC" being added again when
		// "abc" is already listed. A blank value adds nothing.
		if (!string.IsNullOrWhiteSpace(value) &&
			!list.Any(item => string.Equals(item.Value, value, StringComparison.InvariantCultureIgnoreCase)))
		{
			list.Add(new SelectListItem(value, value));
		}
	}

	/// <summary>
	/// Prepares the drop-down lists of the model
	/// </summary>
	/// <param name="model">Account model</param>
	/// <param name="account">Account entity, null for the empty new account</param>
	protected async Task PrepareListsAsync(AccountModel model, AllegroAccount account)
	{
		foreach (var store in await _storeService.GetAllStoresAsync())
		{
			// Store ids are posted back as strings and bound to the model's integer StoreId.
			model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));
		}

		// The enum value only supplies the enum type, since marking the current value as selected
		// is switched off. The localized items are copied into plain SelectListItems.
		model.AvailableListingModes = [.. (await ListingMode.Manual.ToSelectListAsync(false, null, true))
			.Select(item => new SelectListItem(item.Text, item.Value))];

		model.AvailableProductKeys = [.. (await ProductKey.Sku.ToSelectListAsync(false, null, true))
			.Select(item => new SelectListItem(item.Text, item.Value))];

		model.AvailableUnknownProductBehaviours = [.. (await UnknownProductBehaviour.CreateUnpublishedProduct.ToSelectListAsync(false, null, true))
			.Select(item => new SelectListItem(item.Text, item.Value))];

		foreach (var handlingTime in AllegroDefaults.HandlingTimes)
		{
			// Each label's resource key ends with the raw handling-time value, e.g. value X reads
			// resource "...HandlingTime.X", and the raw value is what gets posted.
			model.AvailableHandlingTimes.Add(
				new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Allegro.Account.HandlingTime." + handlingTime), handlingTime));
		}

		// The leading blank option lets the province stay unset; its empty value is stored as
		// null.
		model.AvailableProvinces.Add(new SelectListItem(await _localizationService.GetResourceAsync("Admin.Common.Select"), string.Empty));
		foreach (var province in AllegroDefaults.Provinces)
		{
			model.AvailableProvinces.Add(new SelectListItem(province, province));
		}

		// Invoice types get no blank option; an empty post still falls back to the default invoice
		// type during mapping.
		foreach (var invoiceType in AllegroDefaults.InvoiceTypes)
		{
			model.AvailableInvoiceTypes.Add(new SelectListItem(invoiceType, invoiceType));
		}

		var noneText = await _localizationService.GetResourceAsync("Admin.Common.None");
		var selectText = await _localizationService.GetResourceAsync("Admin.Common.Select");

		// An unsaved account triggers no Allegro call. The lists start empty, so each dropdown
		// holds only its blank entry plus any value already on the model.
		var lists = account is null ? new AllegroAccountLists() : await _allegroManager.PrepareAllegroAccountLists(account);

		// The first three lists use the "Select" label for their blank entry; warranty and the
		// responsible producer and person lists use "None".
		FillList(model.AvailableShippingRates, lists.ShippingRates, model.ShippingRatesId, selectText);
		FillList(model.AvailableReturnPolicies, lists.ReturnPolicies, model.ReturnPolicyId, selectText);
		FillList(model.AvailableImpliedWarranties, lists.ImpliedWarranties, model.ImpliedWarrantyId, selectText);
		FillList(model.AvailableWarranties, lists.Warranties, model.WarrantyId, noneText);
		FillList(model.AvailableResponsibleProducers, lists.ResponsibleProducers, model.ResponsibleProducerId, noneText);
		FillList(model.AvailableResponsiblePersons, lists.ResponsiblePersons, model.ResponsiblePersonId, noneText);

		// All fetch errors are joined with spaces into one message; with no errors the property
		// stays null.
		model.ListsError = lists.Errors.Any() ? string.Join(" ", lists.Errors) : null;

		// Carriers are fetched only for saved accounts; a new account starts from an empty list.
		var carriers = account is null
			? []
			: (await _allegroManager.GetCarriersAsync(account)).Carriers.ToList();

		// The default carrier is put first whenever Allegro did not return it (compared
		// case-insensitively), so it is offered even with no fetched carriers.
		if (!carriers.Any(carrier => string.Equals(carrier.Id, AllegroDefaults.DefaultCarrierId, StringComparison.InvariantCultureIgnoreCase)))
			carriers.Insert(0, new AllegroListItem(AllegroDefaults.DefaultCarrierId, AllegroDefaults.DefaultCarrierId));

		// No blank entry here, since mapping replaces an empty carrier with the default carrier
		// anyway.
		FillList(model.AvailableCarriers, carriers, model.DefaultCarrierId, null);

		// Every carrier id ends up in one comma-separated string, e.g. ids "A" and "B" give "A,B".
		model.CarrierIds = string.Join(",", carriers.Select(carrier => carrier.Id));
	}

	/// <summary>
	/// Prepares the connection fields of the model
	/// </summary>
	/// <param name="model">Account model</param>
	/// <param name="account">Account entity</param>
	protected async Task PrepareConnectionAsync(AccountModel model, AllegroAccount account)
	{
		// Only the presence of a secret reaches the model, never its text. A blank secret field on
		// save keeps the stored one.
		model.HasClientSecret = !string.IsNullOrEmpty(account.ClientSecret);
		model.RedirectUri = await _allegroManager.GetRedirectUriAsync(account);
		// The console address follows the sandbox flag, matching the environment the account talks
		// to.
		model.AppsConsoleUrl = account.UseSandbox
			? AllegroDefaults.SandboxAppsConsoleUrl
			: AllegroDefaults.AppsConsoleUrl;
		model.IsConnected = AllegroAccountService.IsConnected(account);
		model.SellerLogin = account.SellerLogin;
		model.SellerId = account.SellerId;
		model.MarketplaceId = account.MarketplaceId;
		model.CurrencyCode = account.CurrencyCode;
		model.Language = account.Language;
		// Stored UTC times are shown in the admin's time zone; a missing time stays null.
		model.ConnectedOn = account.ConnectedOnUtc.HasValue
			? await _dateTimeHelper.ConvertToUserTimeAsync(account.ConnectedOnUtc.Value, DateTimeKind.Utc)
			: null;
		model.LastError = account.LastError;
		model.LastOrdersSync = account.LastOrdersSyncUtc.HasValue
			? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc)
			: null;
	}

	/// <summary>
	/// Prepares the Allegro account model
	/// </summary>
	/// <param name="account">Account entity</param>
	/// <returns>Account model</returns>
	protected async Task<AccountModel> PrepareModelAsync(AllegroAccount account)
	{
		// Copies the editable settings; connection details and dropdowns are added by the two
		// calls after this initializer.
		var model = new AccountModel
		{
			Id = account.Id,
			Name = account.Name,
			Active = account.Active,
			StoreId = account.StoreId,
			DisplayOrder = account.DisplayOrder,
			ClientId = account.ClientId,
			UseSandbox = account.UseSandbox,
			ListingModeId = account.ListingModeId,
			ProductKeyId = account.ProductKeyId,
			SkuPrefix = account.SkuPrefix,
			ShippingRatesId = account.ShippingRatesId,
			ReturnPolicyId = account.ReturnPolicyId,
			ImpliedWarrantyId = account.ImpliedWarrantyId,
			WarrantyId = account.WarrantyId,
			HandlingTime = account.HandlingTime,
			LocationCity = account.LocationCity,
			LocationPostCode = account.LocationPostCode,
			LocationProvince = account.LocationProvince,
			LocationCountryCode = account.LocationCountryCode,
			InvoiceType = account.InvoiceType,
			VatRate = account.VatRate,
			ResponsibleProducerId = account.ResponsibleProducerId,
			ResponsiblePersonId = account.ResponsiblePersonId,
			SafetyInformation = account.SafetyInformation,
			IncludeImages = account.IncludeImages,
			IncludeDescription = account.IncludeDescription,
			ActivateOffers = account.ActivateOffers,
			UploadPrices = account.UploadPrices,
			PriceMarkupPercent = account.PriceMarkupPercent,
			UploadQuantities = account.UploadQuantities,
			QuantityReserve = account.QuantityReserve,
			MaxQuantity = account.MaxQuantity,
			DefaultQuantity = account.DefaultQuantity,
			ImportOrders = account.ImportOrders,
			ImportOrdersFrom = account.ImportOrdersFromUtc.HasValue
				? await _dateTimeHelper.ConvertToUserTimeAsync(account.ImportOrdersFromUtc.Value, DateTimeKind.Utc)
				: null,
			ImportFulfillmentOrders = account.ImportFulfillmentOrders,
			MarkAsProcessing = account.MarkAsProcessing,
			UseOneCustomerForAllOrders = account.UseOneCustomerForAllOrders,
			VirtualCustomerEmail = account.VirtualCustomerEmail,
			UnknownProductBehaviourId = account.UnknownProductBehaviourId,
			UploadTracking = account.UploadTracking,
			DefaultCarrierId = account.DefaultCarrierId,
			CarrierMapping = account.CarrierMapping
		};

		// Lists are prepared with the entity only when it has an id. The unsaved entity from
		// Create (id 0) is passed as null, so no Allegro request is made.
		await PrepareConnectionAsync(model, account);
		await PrepareListsAsync(model, account.Id > 0 ? account : null);

		return model;
	}

	/// <summary>
	/// Maps the account model to the account entity
	/// </summary>
	/// <param name="model">Account model</param>
	/// <param name="account">Account entity</param>
	protected async Task MapModelToAccountAsync(AccountModel model, AllegroAccount account)
	{
		// Free text is trimmed; a null field stays null because of the null-conditional call.
		account.Name = model.Name?.Trim();
		account.Active = model.Active;
		account.StoreId = model.StoreId;
		account.DisplayOrder = model.DisplayOrder;
		// The client id is trimmed here, which is why Edit trims the posted value the same way
		// before comparing it.
		account.ClientId = model.ClientId?.Trim();

		/* A blank secret keeps the existing one */
		if (!string.IsNullOrWhiteSpace(model.ClientSecret))
			account.ClientSecret = model.ClientSecret.Trim();

		account.UseSandbox = model.UseSandbox;

		account.ListingModeId = model.ListingModeId;
		account.ProductKeyId = model.ProductKeyId;
		// The SKU prefix is never null: a missing prefix becomes an empty string.
		account.SkuPrefix = model.SkuPrefix?.Trim() ?? string.Empty;
		// CleanNullable maps blank input to null and trims the rest, e.g. "  " gives null and " 12
		// " gives "12".
		account.ShippingRatesId = CleanNullable(model.ShippingRatesId);
		account.ReturnPolicyId = CleanNullable(model.ReturnPolicyId);
		account.ImpliedWarrantyId = CleanNullable(model.ImpliedWarrantyId);
		account.WarrantyId = CleanNullable(model.WarrantyId);
		// Handling time, country code, invoice type, virtual email and default carrier are never
		// left empty; each falls back to its AllegroDefaults value.
		account.HandlingTime = CleanNullable(model.HandlingTime) ?? AllegroDefaults.DefaultHandlingTime;
		account.LocationCity = CleanNullable(model.LocationCity);
		account.LocationPostCode = CleanNullable(model.LocationPostCode);
		account.LocationProvince = CleanNullable(model.LocationProvince);
		// The country code is upper-cased after cleaning, e.g. " de " gives "DE"; a blank code
		// gives the default.
		account.LocationCountryCode = CleanNullable(model.LocationCountryCode)?.ToUpperInvariant() ?? AllegroDefaults.DefaultLocationCountryCode;
		account.InvoiceType = CleanNullable(model.InvoiceType) ?? AllegroDefaults.DefaultInvoiceType;
		account.VatRate = model.VatRate;
		account.ResponsibleProducerId = CleanNullable(model.ResponsibleProducerId);
		account.ResponsiblePersonId = CleanNullable(model.ResponsiblePersonId);
		account.SafetyInformation = CleanNullable(model.SafetyInformation);
		account.IncludeImages = model.IncludeImages;
		account.IncludeDescription = model.IncludeDescription;
		account.ActivateOffers = model.ActivateOffers;
		account.UploadPrices = model.UploadPrices;
		account.PriceMarkupPercent = model.PriceMarkupPercent;
		account.UploadQuantities = model.UploadQuantities;
		account.QuantityReserve = model.QuantityReserve;
		account.MaxQuantity = model.MaxQuantity;
		account.DefaultQuantity = model.DefaultQuantity;
		account.ImportOrders = model.ImportOrders;
		// A posted date is read in the admin's current time zone and converted to UTC. A cleared
		// field keeps the stored value, or the current time for a new account, so the value is
		// never null after mapping.
		account.ImportOrdersFromUtc = model.ImportOrdersFrom.HasValue
			? _dateTimeHelper.ConvertToUtcTime(model.ImportOrdersFrom.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
			: (account.ImportOrdersFromUtc ?? DateTime.UtcNow);
		account.ImportFulfillmentOrders = model.ImportFulfillmentOrders;
		account.MarkAsProcessing = model.MarkAsProcessing;
		account.UseOneCustomerForAllOrders = model.UseOneCustomerForAllOrders;
		account.VirtualCustomerEmail = string.IsNullOrWhiteSpace(model.VirtualCustomerEmail)
			? AllegroDefaults.DefaultVirtualCustomerEmail
			: model.VirtualCustomerEmail.Trim();
		account.UnknownProductBehaviourId = model.UnknownProductBehaviourId;
		account.UploadTracking = model.UploadTracking;
		account.DefaultCarrierId = CleanNullable(model.DefaultCarrierId) ?? AllegroDefaults.DefaultCarrierId;
		// The carrier mapping text is stored trimmed, or as an empty string when missing.
		account.CarrierMapping = model.CarrierMapping?.Trim() ?? string.Empty;
	}

	/// <summary>
	/// Ends the save action according to the submit button pressed
	/// </summary>
	/// <param name="account">Account entity</param>
	/// <param name="continueEditing">Whether the "Save and Continue" button was pressed</param>
	/// <param name="form">Form collection</param>
	protected IActionResult AfterSave(AllegroAccount account, bool continueEditing, IFormCollection form)
	{
		// The "save-connect" button wins over "save-continue" and sends the admin straight to the
		// OAuth flow. Every redirect uses account.Id, so this runs only after the account has been
		// saved.
		if (form.ContainsKey("save-connect"))
			return RedirectToAction(nameof(Connect), new { id = account.Id });

		return continueEditing
			? RedirectToAction(nameof(Edit), new { id = account.Id })
			: RedirectToAction(nameof(List));
	}

	#endregion

	#region Lists

	/// <summary>
	/// Every action in this controller requires the same plugin-management permission.
	/// </summary>
	[CheckPermission("Configuration.ManagePlugins")]
	public IActionResult List()
	{
		var model = new AccountSearchModel();
		// Sets the grid's page size before the empty search model goes to the list view.
		model.SetGridPageSize();

		return View("MelveVo.Plugin.Marketplace.Allegro.Account.List", model);
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> AccountList(AccountSearchModel searchModel)
	{
		// All accounts are loaded and then paged in memory according to the grid's page request.
		var accounts = (await _accountService.GetAllAccountsAsync(false)).ToPagedList(searchModel);
		// Store names are looked up through a dictionary; an account whose store is gone gets a
		// null store name.
		var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

		// Listing counts for all accounts are fetched once and filtered per row, rather than
		// queried for each account.
		var counts = await _listingService.GetStatusCountsAsync();

		var model = await new AccountListModel().PrepareToGridAsync(searchModel, accounts, () =>
			accounts.SelectAwait(async account => await PrepareAccountListModelAsync(account, stores, counts)));

		return Json(model);

		async ValueTask<AccountModel> PrepareAccountListModelAsync(AllegroAccount account, IReadOnlyDictionary<int, string> stores, IList<(int AccountId, AllegroListingStatus Status, int Count)> counts)
		{
			// Builds a text like "Active: 3, Ended: 1", ordered by the status enum value with
			// localized names. An account with no listings gets an empty string.
			var listingCounts = new List<string>();

			foreach (var (status, count) in counts
				.Where(item => item.AccountId == account.Id)
				.OrderBy(item => item.Status)
				.Select(item => (item.Status, item.Count)))
			{
				listingCounts.Add($"{await _localizationService.GetLocalizedEnumAsync(status)}: {count}");
			}

			// Grid rows carry only summary fields; the settings are not filled in for the list.
			return new AccountModel
			{
				Id = account.Id,
				Name = account.Name,
				Active = account.Active,
				StoreName = stores.GetValueOrDefault(account.StoreId),
				SellerLogin = account.SellerLogin,
				MarketplaceId = account.MarketplaceId,
				UseSandbox = account.UseSandbox,
				IsConnected = AllegroAccountService.IsConnected(account),
				LastError = account.LastError,
				ListingMode = await _localizationService.GetLocalizedEnumAsync(account.ListingMode),
				ListingCounts = string.Join(", ", listingCounts),
				ImportOrders = account.ImportOrders,
				LastOrdersSync = account.LastOrdersSyncUtc.HasValue
					? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc)
					: null,
				DisplayOrder = account.DisplayOrder
			};
		}
	}

	#endregion

	#region CRUD

	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> Create()
	{
		// The new account defaults to the first store, or 0 when there is none; the POST action
		// then rejects 0 as a missing store.
		var stores = await _storeService.GetAllStoresAsync();

		// The defaults go through PrepareModelAsync like a stored account, but with id 0 no
		// Allegro lists are fetched.
		var model = await PrepareModelAsync(new AllegroAccount
		{
			Active = true,
			StoreId = stores.FirstOrDefault()?.Id ?? 0,
			ListingMode = ListingMode.Manual,
			ProductKey = ProductKey.Sku,
			HandlingTime = AllegroDefaults.DefaultHandlingTime,
			LocationCountryCode = AllegroDefaults.DefaultLocationCountryCode,
			InvoiceType = AllegroDefaults.DefaultInvoiceType,
			IncludeImages = true,
			IncludeDescription = true,
			ActivateOffers = true,
			UploadPrices = true,
			UploadQuantities = true,
			ImportOrders = true,
			ImportOrdersFromUtc = DateTime.UtcNow,
			MarkAsProcessing = true,
			UseOneCustomerForAllOrders = true,
			VirtualCustomerEmail = AllegroDefaults.DefaultVirtualCustomerEmail,
			UnknownProductBehaviour = UnknownProductBehaviour.CreateUnpublishedProduct,
			UploadTracking = true,
			DefaultCarrierId = AllegroDefaults.DefaultCarrierId
		});

		return View("MelveVo.Plugin.Marketplace.Allegro.Account.Create", model);
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	[ParameterBasedOnFormName("save-continue", "continueEditing")]
	[FormValueRequired("save", "save-continue", "save-connect")]
	public async Task<IActionResult> Create(AccountModel model, bool continueEditing, IFormCollection form)
	{
		// The store must exist, in addition to the model's own validation.
		if (await _storeService.GetStoreByIdAsync(model.StoreId) is null)
			ModelState.AddModelError(nameof(model.StoreId), await _localizationService.GetResourceAsync("Admin.Common.StoreDoesNotExist"));

		if (!ModelState.IsValid)
		{
			// Connection details are rebuilt from a temporary entity that holds only store and
			// sandbox, so the form shows the right console address and redirect URI without saving
			// anything.
			var account = new AllegroAccount
			{
				StoreId = model.StoreId,
				UseSandbox = model.UseSandbox
			};

			await PrepareConnectionAsync(model, account);
			// No Allegro calls before the first save; the posted choices stay visible because
			// FillList re-adds unknown values.
			await PrepareListsAsync(model, null);

			return View("MelveVo.Plugin.Marketplace.Allegro.Account.Create", model);
		}

		// One timestamp is used for both creation and update times so they match exactly.
		var now = DateTime.UtcNow;

		var newAccount = new AllegroAccount
		{
			CreatedOnUtc = now,
			UpdatedOnUtc = now
		};

		// The new entity has no import start time yet, so mapping sets it to now unless the form
		// supplied one.
		await MapModelToAccountAsync(model, newAccount);

		await _accountService.InsertAccountAsync(newAccount);

		_notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Common.Added"), true);

		return AfterSave(newAccount, continueEditing, form);
	}

	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> Edit(int id)
	{
		// An unknown id returns to the grid without a message.
		var account = await _accountService.GetAccountByIdAsync(id);
		if (account is null)
			return RedirectToAction(nameof(List));

		var model = await PrepareModelAsync(account);

		return View("MelveVo.Plugin.Marketplace.Allegro.Account.Edit", model);
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	[ParameterBasedOnFormName("save-continue", "continueEditing")]
	[FormValueRequired("save", "save-continue", "save-connect")]
	public async Task<IActionResult> Edit(AccountModel model, bool continueEditing, IFormCollection form)
	{
		var account = await _accountService.GetAccountByIdAsync(model.Id);
		if (account is null)
			return RedirectToAction(nameof(List));

		if (await _storeService.GetStoreByIdAsync(model.StoreId) is null)
			ModelState.AddModelError(nameof(model.StoreId), await _localizationService.GetResourceAsync("Admin.Common.StoreDoesNotExist"));

		if (!ModelState.IsValid)
		{
			// Unlike Create, the stored account is used here, so the dropdowns show the account's
			// current Allegro lists while keeping the posted values.
			await PrepareConnectionAsync(model, account);
			await PrepareListsAsync(model, account);

			return View("MelveVo.Plugin.Marketplace.Allegro.Account.Edit", model);
		}

		/* Changing the application credentials invalidates the connection */
		var applicationChanged = !string.Equals(account.ClientId, model.ClientId?.Trim(), StringComparison.InvariantCulture)
			|| account.UseSandbox != model.UseSandbox;

		// Any non-blank secret counts as changed, even if it equals the stored one.
		var secretChanged = !string.IsNullOrWhiteSpace(model.ClientSecret);

		// Both change flags must be computed before this call, because it overwrites the client
		// id, sandbox flag and secret on the entity.
		await MapModelToAccountAsync(model, account);

		// Only a connected account is reset, and a new secret alone does not reset it; LastError
		// then tells the admin to connect again.
		if (applicationChanged && account.ConnectedOnUtc is not null)
		{
			account.ConnectedOnUtc = null;
			account.LastError = await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Allegro.Account.ConnectRequired");
		}

		// The entity is saved before the token and cache are cleared.
		await _accountService.UpdateAccountAsync(account);

		if (applicationChanged || secretChanged)
		{
			// A new client id, environment or secret means the cached access token can no longer
			// be used, so it is dropped along with the manager's cache.
			AllegroHttpClient.ClearAccessToken(account);
			await _allegroManager.ClearCacheAsync();
		}

		_notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Common.Updated"), true);

		return AfterSave(account, continueEditing, form);
	}

	#endregion

	#region Connection

	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> Connect(int id)
	{
		var account = await _accountService.GetAccountByIdAsync(id);
		if (account is null)
			return RedirectToAction(nameof(List));

		// On failure the error text is non-empty and the admin goes back to the edit page;
		// otherwise the browser is sent to the returned authorization address.
		var (authorizationUrl, error) = await _allegroManager.CreateAuthorizationLinkAsync(account);
		if (!string.IsNullOrEmpty(error))
		{
			_notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Allegro.Account.ConnectError"), error));

			return RedirectToAction(nameof(Edit), new { id = account.Id });
		}

		return Redirect(authorizationUrl);
	}

	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> Callback(string code, string state, string error, [FromQuery(Name = "error_description")] string errorDescription)
	{
		// Allegro returns the state value in the callback query, and that value is the only way
		// the account is found here. An unknown state ends at the grid with an error.
		var account = await _accountService.GetByOAuthStateAsync(state);
		if (account is null)
		{
			_notificationService.ErrorNotification(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Allegro.Account.State.Invalid"));

			return RedirectToAction(nameof(List));
		}

		// An error or a missing code means Allegro did not authorize. The pending state is cleared
		// and saved, and the warning joins error and description, e.g. "access_denied" with no
		// description gives "access_denied".
		if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code))
		{
			/* The authorization was rejected or cancelled on the Allegro side */
			account.OAuthState = null;

			await _accountService.UpdateAccountAsync(account);

			_notificationService.WarningNotification(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Allegro.Account.Authorize.Rejected"), $"{error} {errorDescription}".Trim()));

			return RedirectToAction(nameof(Edit), new { id = account.Id });
		}

		// Exchanges the authorization code; a non-empty result is an error message.
		var connectionError = await _allegroManager.ConnectOAuthAccountAsync(account, code);
		if (!string.IsNullOrEmpty(connectionError))
		{
			_notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Allegro.Account.ConnectError"), connectionError));

			return RedirectToAction(nameof(Edit), new { id = account.Id });
		}

		// Login, marketplace and currency are read from the account after the connect call.
		_notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Allegro.Account.ConnectSuccess"), account.SellerLogin, account.MarketplaceId, account.CurrencyCode));

		// A non-empty LastError is still shown as a warning after a successful connection.
		if (!string.IsNullOrEmpty(account.LastError))
			_notificationService.WarningNotification(account.LastError);

		return RedirectToAction(nameof(Edit), new { id = account.Id });
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> TestConnection(int id)
	{
		// Returns JSON for an in-page request. An unknown id gives success false with a message
		// instead of a redirect.
		var account = await _accountService.GetAccountByIdAsync(id);
		if (account is null)
			return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Allegro.Account.Id.Empty") });

		// The warning is returned even on success and may be empty; login comes from the status
		// check, while marketplace and currency are read from the account afterwards.
		var (login, error, warning) = await _allegroManager.SynchronizeAccountStatusAsync(account);
		if (!string.IsNullOrEmpty(error))
			return Json(new { success = false, message = string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Allegro.Account.TestConnection.Error"), error) });

		return Json(new
		{
			success = true,
			message = string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Allegro.Account.TestConnection.Success"), login, account.MarketplaceId, account.CurrencyCode),
			warning
		});
	}

	#endregion

	#region Delete

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> Delete(int id)
	{
		var account = await _accountService.GetAccountByIdAsync(id);
		if (account is null)
			return RedirectToAction(nameof(List));

		// The cached token is dropped before the account row is deleted, and the manager's cache
		// is cleared afterwards.
		AllegroHttpClient.ClearAccessToken(account);

		await _accountService.DeleteAccountAsync(account);
		await _allegroManager.ClearCacheAsync();

		_notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Common.Deleted"), true);

		return RedirectToAction(nameof(List));
	}

	#endregion

	#region Utilities

	/// <summary>
	/// Normalizes an empty string to null
	/// </summary>
	/// <param name="value">Text</param>
	/// <returns>Text or null</returns>
	internal static string CleanNullable(string value)
	{
		// Null, empty and whitespace-only text all become null, so "not chosen" is stored the same
		// way for every optional field.
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}

	#endregion
}
