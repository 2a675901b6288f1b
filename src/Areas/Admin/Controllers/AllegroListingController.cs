/*
 * Serves the admin pages for marketplace listings: List builds the filter page, its grid posts
 * back to ListingList for one page of rows, and the other POST actions start uploads, refreshes,
 * endings, price and quantity syncs, imports and single-product steps through AllegroManager. Most
 * mass actions hand the manager's run result to the model factory, which supplies both the message
 * and the success flag returned as JSON. Import, EnqueueProduct and SetCategory build their
 * message here from localized templates instead. Every action requires the plugin-management
 * permission.
 */
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Controllers;

/// <summary>
/// Contains the Admin section actions of the Allegro listings
/// </summary>
public class AllegroListingController : BaseAdminController
{
	#region Fields

	protected readonly ICategoryService _categoryService;
	protected readonly ILocalizationService _localizationService;
	protected readonly IProductService _productService;
	protected readonly AllegroAccountService _accountService;
	protected readonly AllegroListingService _listingService;
	protected readonly AllegroManager _allegroManager;
	protected readonly AllegroModelFactory _modelFactory;

	#endregion

	#region Ctor

	public AllegroListingController(ICategoryService categoryService,
		ILocalizationService localizationService,
		IProductService productService,
		AllegroAccountService accountService,
		AllegroListingService listingService,
		AllegroManager allegroManager,
		AllegroModelFactory modelFactory)
	{
		_categoryService = categoryService;
		_localizationService = localizationService;
		_productService = productService;
		_accountService = accountService;
		_listingService = listingService;
		_allegroManager = allegroManager;
		_modelFactory = modelFactory;
	}

	#endregion

	#region Utilities

	/// <summary>
	/// Turns a run result into the JSON answer of a mass action
	/// </summary>
	protected async Task<IActionResult> RunResultAsync(AllegroRunResult result, string resourceName)
	{
		// The factory decides both the text and whether the run counts as a success; this method
		// only wraps the pair as { success, message } for the grid's script.
		var (message, success) = await _modelFactory.FormatRunResultAsync(result, resourceName);

		return Json(new { success, message });
	}

	/// <summary>
	/// Answers a mass action started with no rows selected
	/// </summary>
	protected async Task<IActionResult> NothingSelectedAsync()
	{
		// Used when there are neither selected rows nor, where the action allows it, an account
		// id, so no manager call is made.
		return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.NothingSelected") });
	}

	#endregion

	#region List

	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> List(int accountId = 0)
	{
		var model = new ListingSearchModel();
		model.SetGridPageSize();
		// The value the factory returns, rather than the accountId from the query, becomes the
		// selected account.
		model.AccountId = await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);

		var all = await _localizationService.GetResourceAsync("Admin.Common.All");

		// Value "0" is the "all statuses" choice placed ahead of the status items.
		model.AvailableStatuses.Add(new SelectListItem(all, "0"));
		// Any enum member works as the receiver here, because it only picks the enum type whose
		// values fill the list.
		foreach (var item in await AllegroListingStatus.Pending.ToSelectListAsync(false, null, true))
			model.AvailableStatuses.Add(new SelectListItem(item.Text, item.Value));

		model.AvailableCategories.Add(new SelectListItem(all, "0"));
		// showHidden brings in hidden categories too, and the full list goes to the breadcrumb
		// call so each entry shows its parent path joined by " --> ".
		var categories = await _categoryService.GetAllCategoriesAsync(showHidden: true);
		foreach (var category in categories)
			model.AvailableCategories.Add(new SelectListItem(await _categoryService.GetFormattedBreadCrumbAsync(category, categories, " --> "), category.Id.ToString()));

		return View("~/Plugins/MelveVo.Plugin.Marketplace.Allegro/Areas/Admin/Views/AllegroListing/List.cshtml", model);
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> ListingList(ListingSearchModel searchModel)
	{
		// Page - 1 turns the grid's one-based page number into the zero-based index the search
		// takes, so page 1 is requested as index 0.
		var listings = await _listingService.SearchListingsAsync(searchModel.AccountId, searchModel.StatusId, searchModel.SearchText,
			searchModel.CategoryId, searchModel.Page - 1, searchModel.PageSize);

		// Products for the page are fetched once by distinct id and keyed by id, so a product
		// shared by several listings loads a single time. GetValueOrDefault below passes null for
		// a listing whose product is not returned.
		var products = (await _productService.GetProductsByIdsAsync(listings.Select(listing => listing.ProductId).Distinct().ToArray()))
			.ToDictionary(product => product.Id);
		// Accounts are likewise keyed once by id; a listing whose account is absent from this
		// dictionary gets null.
		var accounts = (await _accountService.GetAllAccountsAsync(false)).ToDictionary(account => account.Id);

		// The grid helper builds the rows through the delegate, making one factory call per
		// listing on the current page.
		var model = await new ListingListModel().PrepareToGridAsync(searchModel, listings, () =>
			listings.SelectAwait(async listing => await _modelFactory.PrepareListingModelAsync(listing,
				products.GetValueOrDefault(listing.ProductId), accounts.GetValueOrDefault(listing.AccountId))));

		return Json(model);
	}

	#endregion

	#region Mass actions

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> UploadNow(ICollection<int> selectedIds, int accountId = 0)
	{
		// Selected rows take priority, and with ids present only those listings are uploaded. With
		// no ids (null or empty) and accountId 3, the whole account is uploaded and waitForRun
		// makes the response wait for that run. With neither, no upload starts.
		if (selectedIds?.Any() == true)
			return await RunResultAsync(await _allegroManager.UploadListingsNowAsync(selectedIds.ToList()), "MelveVo.Allegro.Admin.Listings.UploadResult");

		if (accountId > 0)
			return await RunResultAsync(await _allegroManager.UploadListingsAsync(accountId, waitForRun: true), "MelveVo.Allegro.Admin.Listings.UploadResult");

		return await NothingSelectedAsync();
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> Refresh(ICollection<int> selectedIds)
	{
		// A null or empty selection is answered at once; unlike UploadNow there is no account-wide
		// fallback.
		if (selectedIds?.Any() != true)
			return await NothingSelectedAsync();

		return await RunResultAsync(await _allegroManager.RefreshListingsNowAsync(selectedIds.ToList()), "MelveVo.Allegro.Admin.Listings.RefreshResult");
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> End(ICollection<int> selectedIds)
	{
		if (selectedIds?.Any() != true)
			return await NothingSelectedAsync();

		// The manager removes the selected listings, and the result is reported with the
		// end-result resource.
		return await RunResultAsync(await _allegroManager.RemoveListingsAsync(selectedIds.ToList()), "MelveVo.Allegro.Admin.Listings.EndResult");
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> SyncPriceQuantityNow(ICollection<int> selectedIds, int accountId = 0)
	{
		// Same precedence as UploadNow: selected ids first, then an account-wide sync for a
		// positive accountId, then the nothing-selected answer.
		if (selectedIds?.Any() == true)
			return await RunResultAsync(await _allegroManager.SyncPriceQuantityNowAsync(selectedIds.ToList()), "MelveVo.Allegro.Admin.Listings.SyncResult");

		if (accountId > 0)
			return await RunResultAsync(await _allegroManager.SyncPriceQuantityAsync(accountId, waitForRun: true), "MelveVo.Allegro.Admin.Listings.SyncResult");

		return await NothingSelectedAsync();
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> Import(int accountId)
	{
		// An unknown account id is rejected before the manager runs, with a localized not-found
		// message.
		if (await _accountService.GetAccountByIdAsync(accountId) is null)
			return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Allegro.AccountNotFound") });

		// The manager returns counts of newly linked, already linked and skipped listings, plus
		// the last error it met, if any.
		var (linked, alreadyLinked, skipped, lastError) = await _allegroManager.ImportListingsNowAsync(accountId);

		// The counts go to the template in the order linked, already linked, skipped.
		var message = string.Format(await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.Listings.ImportResult"), linked, alreadyLinked, skipped);
		if (!string.IsNullOrEmpty(lastError))
		{
			/* The manager gives some errors as resource keys */
			if (lastError.StartsWith("Allegro.Import.", StringComparison.Ordinal))
				lastError = await _localizationService.GetResourceAsync(lastError);

			message += Environment.NewLine + lastError;
		}

		// success depends only on lastError, so an import with skipped listings but no error still
		// counts as a success.
		return Json(new { success = string.IsNullOrEmpty(lastError), message });
	}

	#endregion

	#region Product panel

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> EnqueueProduct(int accountId, int productId)
	{
		// The product is enqueued for the given account as a one-element batch, and queued is the
		// count the manager reports.
		var (queued, errors) = await _allegroManager.EnqueueProductsAsync(accountId, [productId]);

		var message = string.Format(await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.Product.Enqueued"), queued);
		// Each error is appended on its own line below the count. Any error makes the answer
		// unsuccessful, even when something was queued.
		if (errors?.Any() == true)
			message += Environment.NewLine + string.Join(Environment.NewLine, errors);

		return Json(new { success = errors?.Any() != true, message });
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> UploadProductNow(int accountId, int productId)
	{
		// Uploads this one product at once and reports it with the same resource as the listing
		// upload.
		return await RunResultAsync(await _allegroManager.UploadProductNowAsync(accountId, productId), "MelveVo.Allegro.Admin.Listings.UploadResult");
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> SetCategory(int accountId, int productId, string allegroCategoryId)
	{
		// count is what the manager reports. Zero gives an unsuccessful answer, which still
		// carries the formatted message.
		var count = await _allegroManager.SetCategoryAsync(accountId, productId, allegroCategoryId);

		var message = string.Format(await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.Product.CategorySet"), count);

		return Json(new { success = count > 0, message });
	}

	#endregion
}
