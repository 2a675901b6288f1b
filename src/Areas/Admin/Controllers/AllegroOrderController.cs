/*
 * Backs the admin page of imported marketplace orders. List prepares the account, import-status
 * and tracking-status filters, and the grid posts to OrderList, which searches the order records
 * and joins each with its account, store and shop order. The other actions start an order import,
 * queue selected records for a retried import or send tracking at once, answering as JSON {
 * success, message }. ToUtcAsync and ToUserTimeAsync convert dates in each direction and pass null
 * through unchanged.
 */
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Controllers;

/// <summary>
/// Contains the Admin section actions of the imported Allegro orders
/// </summary>
public class AllegroOrderController : BaseAdminController
{
	#region Fields

	protected readonly IDateTimeHelper _dateTimeHelper;
	protected readonly ILocalizationService _localizationService;
	protected readonly IOrderService _orderService;
	protected readonly IStoreService _storeService;
	protected readonly AllegroAccountService _accountService;
	protected readonly AllegroOrderService _allegroOrderService;
	protected readonly AllegroManager _allegroManager;
	protected readonly AllegroModelFactory _modelFactory;

	#endregion

	#region Ctor

	public AllegroOrderController(IDateTimeHelper dateTimeHelper,
		ILocalizationService localizationService,
		IOrderService orderService,
		IStoreService storeService,
		AllegroAccountService accountService,
		AllegroOrderService allegroOrderService,
		AllegroManager allegroManager,
		AllegroModelFactory modelFactory)
	{
		_dateTimeHelper = dateTimeHelper;
		_localizationService = localizationService;
		_orderService = orderService;
		_storeService = storeService;
		_accountService = accountService;
		_allegroOrderService = allegroOrderService;
		_allegroManager = allegroManager;
		_modelFactory = modelFactory;
	}

	#endregion

	#region Utilities

	/// <summary>
	/// Converts a date entered by the administrator into UTC
	/// </summary>
	protected async Task<DateTime?> ToUtcAsync(DateTime? value)
	{
		// The time zone is looked up on each call. A null input returns null without any lookup,
		// so an empty filter stays unset.
		return value.HasValue
			? _dateTimeHelper.ConvertToUtcTime(value.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
			: null;
	}

	/// <summary>
	/// Converts a UTC date to the administrator's time
	/// </summary>
	protected async Task<DateTime?> ToUserTimeAsync(DateTime? value)
	{
		// Null stays null, so optional timestamps such as the next tracking attempt can show as
		// empty.
		return value.HasValue
			? await _dateTimeHelper.ConvertToUserTimeAsync(value.Value, DateTimeKind.Utc)
			: null;
	}

	#endregion

	#region List

	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> List()
	{
		var model = new AllegroOrderSearchModel();
		model.SetGridPageSize();

		var all = await _localizationService.GetResourceAsync("Admin.Common.All");

		model.AvailableAccounts.Add(new SelectListItem(all, "0"));
		// The factory's return value is not used, and the filter always opens on "all" (account
		// 0).
		await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, 0);
		model.AccountId = 0;

		model.AvailableImportStatuses.Add(new SelectListItem(all, "0"));
		// The enum member used as the receiver only picks the enum type that is listed.
		foreach (var item in await AllegroOrderImportStatus.Imported.ToSelectListAsync(false, null, true))
			model.AvailableImportStatuses.Add(new SelectListItem(item.Text, item.Value));

		model.AvailableTrackingStatuses.Add(new SelectListItem(all, "0"));
		foreach (var item in await AllegroTrackingStatus.Pending.ToSelectListAsync(false, null, true))
		{
			/* 0 (not required) stands for "all" in the filter */
			if (item.Value != "0")
				model.AvailableTrackingStatuses.Add(new SelectListItem(item.Text, item.Value));
		}

		return View("~/Plugins/MelveVo.Plugin.Marketplace.Allegro/Areas/Admin/Views/AllegroOrder/List.cshtml", model);
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> OrderList(AllegroOrderSearchModel searchModel)
	{
		// The checkout form id is trimmed. The bought-to date gets one day added before conversion
		// so the whole chosen end day is searched, and Page - 1 gives the zero-based page index.
		var records = await _allegroOrderService.SearchOrdersAsync(searchModel.AccountId, searchModel.ImportStatusId, searchModel.TrackingStatusId,
			searchModel.CheckoutFormId?.Trim(), searchModel.OrderId,
			await ToUtcAsync(searchModel.BoughtFrom), await ToUtcAsync(searchModel.BoughtTo?.AddDays(1)),
			searchModel.Page - 1, searchModel.PageSize);

		// Accounts and store names are loaded once and keyed by id for the whole page.
		var accounts = (await _accountService.GetAllAccountsAsync(false)).ToDictionary(account => account.Id);
		var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

		var model = await new AllegroOrderListModel().PrepareToGridAsync(searchModel, records, () =>
			records.SelectAwait(async record =>
			{
				var account = accounts.GetValueOrDefault(record.AccountId);
				// Only records with a positive OrderId load their shop order, with one lookup per
				// such row; the others leave CustomOrderNumber null.
				var order = record.OrderId > 0 ? await _orderService.GetOrderByIdAsync(record.OrderId) : null;

				return new AllegroOrderModel
				{
					Id = record.Id,
					AccountId = record.AccountId,
					AccountName = account is null ? $"#{record.AccountId}" : AllegroModelFactory.GetAccountDisplayName(account),
					CheckoutFormId = record.CheckoutFormId,
					SalesCenterUrl = AllegroDefaults.GetSalesCenterOrderUrl(record.CheckoutFormId, account?.UseSandbox ?? false),
					OrderId = record.OrderId,
					CustomOrderNumber = order?.CustomOrderNumber,
					StoreName = stores.GetValueOrDefault(record.StoreId),
					BuyerLogin = record.BuyerLogin,
					PaymentType = record.PaymentType,
					AllegroStatus = record.AllegroStatus,
					FulfillmentStatus = record.FulfillmentStatus,
					BoughtAt = await ToUserTimeAsync(record.BoughtAtUtc),
					ImportStatusId = record.ImportStatusId,
					ImportStatus = await _localizationService.GetLocalizedEnumAsync(record.ImportStatus),
					TrackingStatusId = record.TrackingStatusId,
					TrackingStatus = await _localizationService.GetLocalizedEnumAsync(record.TrackingStatus),
					NextTrackingAttemptOn = await ToUserTimeAsync(record.NextTrackingAttemptOnUtc),
					LastError = record.LastError,
					UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(record.UpdatedOnUtc, DateTimeKind.Utc)
				};
			}));

		return Json(model);
	}

	#endregion

	#region Actions

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> ImportNow(int accountId = 0)
	{
		// An accountId of 0 or less is passed as null instead of as an id, and waitForRun makes
		// the response wait for the run.
		var result = await _allegroManager.ImportOrdersAsync(accountId > 0 ? accountId : null, waitForRun: true);
		var (message, success) = await _modelFactory.FormatRunResultAsync(result, "MelveVo.Allegro.Admin.Orders.ImportResult");

		return Json(new { success, message });
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> RetryImport(ICollection<int> selectedIds)
	{
		if (selectedIds?.Any() != true)
			return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.NothingSelected") });

		// The answer is always a success, carrying the count the manager reports as queued,
		// including zero.
		var queued = await _allegroManager.RetryImportAsync(selectedIds.ToList());

		return Json(new { success = true, message = string.Format(await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.Orders.RetryQueued"), queued) });
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> SendTrackingNow(ICollection<int> selectedIds)
	{
		if (selectedIds?.Any() != true)
			return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.NothingSelected") });

		// Selected records are required, and the factory turns the run result into the message and
		// success flag.
		var result = await _allegroManager.SendTrackingNowAsync(selectedIds.ToList());
		var (message, success) = await _modelFactory.FormatRunResultAsync(result, "MelveVo.Allegro.Admin.Orders.TrackingResult");

		return Json(new { success, message });
	}

	#endregion
}
