/*
 * Backs the admin log page: List fills the account, log type and level filters, and the grid posts
 * to LogList. LogList converts the entered date range to UTC, pages through the log service and
 * maps each entry to a LogModel with localized enum texts and dates in user time. Two more actions
 * read or clear the debug log file held by ZENDATRALogger. Both come back to List with a
 * notification: on failure, or, for clearing, also on success.
 */
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Logger;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Controllers;

/// <summary>
/// Contains the Admin section actions of the plugin log
/// </summary>
public class AllegroLogController : BaseAdminController
{
	#region Fields

	protected readonly IDateTimeHelper _dateTimeHelper;
	protected readonly ILocalizationService _localizationService;
	protected readonly INotificationService _notificationService;
	protected readonly AllegroAccountService _accountService;
	protected readonly AllegroLogService _logService;
	protected readonly AllegroModelFactory _modelFactory;
	protected readonly ZENDATRALogger _zendatraLogger;

	#endregion

	#region Ctor

	public AllegroLogController(IDateTimeHelper dateTimeHelper,
		ILocalizationService localizationService,
		INotificationService notificationService,
		AllegroAccountService accountService,
		AllegroLogService logService,
		AllegroModelFactory modelFactory,
		ZENDATRALogger zendatraLogger)
	{
		_dateTimeHelper = dateTimeHelper;
		_localizationService = localizationService;
		_notificationService = notificationService;
		_accountService = accountService;
		_logService = logService;
		_modelFactory = modelFactory;
		_zendatraLogger = zendatraLogger;
	}

	#endregion

	#region List

	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> List(int accountId = 0)
	{
		var model = new LogSearchModel();
		model.SetGridPageSize();

		var all = await _localizationService.GetResourceAsync("Admin.Common.All");

		model.AvailableAccounts.Add(new SelectListItem(all, "0"));
		// Unlike the listings page, the value the factory returns is ignored here. The "all" entry
		// is added first and the requested accountId, 0 by default, stays selected.
		await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);
		model.AccountId = accountId;

		model.AvailableLogTypes.Add(new SelectListItem(all, "0"));
		// Any enum member serves as the receiver; it only picks which enum's values are listed
		// after the "all" entry.
		foreach (var item in await AllegroLogType.Connection.ToSelectListAsync(false, null, true))
			model.AvailableLogTypes.Add(new SelectListItem(item.Text, item.Value));

		model.AvailableLogLevels.Add(new SelectListItem(all, "0"));
		foreach (var item in await AllegroLogLevel.Success.ToSelectListAsync(false, null, true))
			model.AvailableLogLevels.Add(new SelectListItem(item.Text, item.Value));

		return View("~/Plugins/MelveVo.Plugin.Marketplace.Allegro/Areas/Admin/Views/AllegroLog/List.cshtml", model);
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> LogList(LogSearchModel searchModel)
	{
		var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
		// Entered dates are in the administrator's time zone, and converting them makes them
		// comparable with the stored UTC timestamps.
		var createdFromUtc = searchModel.CreatedFrom.HasValue
			? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone)
			: (DateTime?)null;
		// The end date is moved one day forward after conversion. Choosing the 10th as the end
		// then keeps entries logged later on the 10th inside the range, instead of stopping at its
		// midnight.
		var createdToUtc = searchModel.CreatedTo.HasValue
			? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1)
			: (DateTime?)null;

		// Trimming drops stray spaces around the search text, while ?. keeps a missing text as
		// null. Page - 1 gives the zero-based page index.
		var entries = await _logService.SearchLogAsync(createdFromUtc, createdToUtc, searchModel.AccountId, searchModel.LogTypeId,
			searchModel.LogLevelId, searchModel.OrderId, searchModel.ProductId, searchModel.SearchText?.Trim(),
			searchModel.Page - 1, searchModel.PageSize);

		// Accounts are loaded once and keyed by id; an entry whose account is not in the
		// dictionary shows a null account name.
		var accounts = (await _accountService.GetAllAccountsAsync(false)).ToDictionary(account => account.Id);

		// Each entry is mapped with its enum texts localized and CreatedOnUtc shown in the
		// administrator's time.
		var model = await new LogListModel().PrepareToGridAsync(searchModel, entries, () =>
			entries.SelectAwait(async entry => new LogModel
			{
				Id = entry.Id,
				AccountId = entry.AccountId,
				AccountName = accounts.TryGetValue(entry.AccountId, out var account) ? AllegroModelFactory.GetAccountDisplayName(account) : null,
				StoreId = entry.StoreId,
				LogTypeId = entry.LogTypeId,
				LogType = await _localizationService.GetLocalizedEnumAsync(entry.LogType),
				LogLevelId = entry.LogLevelId,
				LogLevel = await _localizationService.GetLocalizedEnumAsync(entry.LogLevel),
				OrderId = entry.OrderId,
				ProductId = entry.ProductId,
				Sku = entry.Sku,
				Message = entry.Message,
				Details = entry.Details,
				CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(entry.CreatedOnUtc, DateTimeKind.Utc)
			}));

		return Json(model);
	}

	#endregion

	#region Debug log file

	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> DownloadDebugLog()
	{
		// A non-empty error message counts as failure, and so do missing bytes even without an
		// error.
		var (bytes, errorMessage) = await _zendatraLogger.ReadAllBytesAsync();
		if (!string.IsNullOrEmpty(errorMessage) || bytes is null)
		{
			// Without an error text, the localized empty-log resource is shown in its place.
			_notificationService.ErrorNotification(string.IsNullOrEmpty(errorMessage) ? await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.Log.DebugLogEmpty") : errorMessage);

			return RedirectToAction(nameof(List));
		}

		// Otherwise the bytes are sent as a plain-text download named by the logger.
		return File(bytes, "text/plain", _zendatraLogger.GetFileName());
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> ClearDebugLog()
	{
		// A null or empty result means the clear worked. Either way the action returns to the log
		// list with a notification.
		var errorMessage = await _zendatraLogger.ClearLogFileAsync();
		if (!string.IsNullOrEmpty(errorMessage))
			_notificationService.ErrorNotification(errorMessage);
		else
			_notificationService.SuccessNotification(await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.Log.DebugLogCleared"));

		return RedirectToAction(nameof(List));
	}

	#endregion
}
